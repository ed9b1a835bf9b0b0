using System;
using System.Collections.Generic;
using System.Linq;

namespace FmLlm;

/// <summary>Startup sequencer: each subsystem separate and fail-safe, so every step gets its
/// own try. The instance carries the failed list; the chat-down check consults it.</summary>
internal sealed class StartupSteps
{
    /// <summary>
    /// A failure in any of these means the chat is down. Names must match the ones given to Step
    /// exactly.
    /// </summary>
    public static readonly string[] ChatSteps = { "Runner", "Harmony", "UiTracker.Install", "UiTracker.InstallPanels", "Bridge.Start" };

    readonly Action<string, Exception> _onFail;
    readonly List<string> _failed = new();

    public StartupSteps(Action<string, Exception> onFail) => _onFail = onFail;

    /// <summary>
    /// Returns a copy taken under the lock, so a caller can enumerate it while another step records
    /// a failure.
    /// </summary>
    public IReadOnlyList<string> Failed { get { lock (_failed) return _failed.ToArray(); } }

    public static bool ChatDown(IEnumerable<string> failed)
    {
        // An empty list means the chat is up.
        foreach (var s in failed)
            if (Array.IndexOf(ChatSteps, s) >= 0)
                return true;
        return false;
    }

    /// <summary>true = the step ran; false = it failed, was recorded, and startup continues.</summary>
    public bool Step(string name, Action step)
    {
        try
        {
            step();
            return true;
        }
        catch (Exception e)
        {
            // Recorded before the callback, so the failure stays listed even if logging throws.
            lock (_failed) _failed.Add(name);
            // Diag logging may itself throw (static sink init); never let it cancel the
            // caller's bookkeeping or the next step.
            try { _onFail?.Invoke(name, e); } catch { }
            return false;
        }
    }
}
