using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP.Hook;
using SI.Bindable;

namespace FmLlm;

/// <summary>Hook on the game's own negotiation commit (Submit). The Transfer and Sell hooks
/// take the call when set; otherwise it goes to the original.</summary>
internal static class SubmitTap
{
    /// <summary>
    /// Must match the native function's signature; a mismatch corrupts arguments on every call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate long SubmitFn(nint mgr, nint offerRef, long a3, nint a4, long a5);

    static INativeDetour _d;
    static SubmitFn _orig, _hook;
    /// <summary>
    /// Relative to GameData.Base; 0 while nothing is hooked.
    /// </summary>
    static long _rva;

    /// <summary>Finds Submit by its prologue; once hooked, returns the hooked rva. Install
    /// refuses a second hook at a different rva.</summary>
    internal static List<long> Locate(long gp) =>
        _d != null
            ? new() { _rva }
            : NativeScan.Aob(
                gp,
                "55 41 57 41 56 41 55 41 54 56 57 53 48 81 EC 28 01 00 00 48 8D AC 24 80 00 00 00 0F 29 B5 90 00 00 00 48 C7 85 88 00 00 00 FE FF FF FF 48 89 CF 48 8B 0A 48 85 C9 0F 84 ?? ?? ?? ?? 48 89 D6 45 89 C7",
                2
            );

    internal static void Install(long rva)
    {
        if (_d != null)
        {
            // Hooking again at the same rva is a no-op.
            if (rva != _rva)
                throw new InvalidOperationException($"Submit already hooked at 0x{_rva:X}, not 0x{rva:X}");
            return;
        }
        // The static field keeps the delegate from being collected while native code still calls
        // through it.
        _hook = Hook;
        _d = INativeDetour.CreateAndApply<SubmitFn>(new(GameData.Base + rva), _hook, out _orig);
        _rva = rva;
        Plugin.L.LogInfo($"SubmitTap: Submit 0x{rva:X} hooked");
    }

    /// <summary>
    /// Hook prefers Transfer over Sell. Next tries Sell first, so a call forwarded through Next
    /// still reaches Sell before the original.
    /// </summary>
    internal static volatile SubmitFn Transfer, Sell;

    /// <summary>Drops the detour once nothing uses it (both hooks off). A live hook with no hook
    /// function just forwards to the original, so this is a cleanup, not a correctness need.</summary>
    internal static void Release()
    {
        // Keep the detour while either hook is set. Without a detour there is nothing to drop.
        if (Transfer != null || Sell != null || _d == null)
            return;
        // finally clears the state even if Dispose throws, so a later Install hooks afresh.
        try { _d.Dispose(); }
        finally { _d = null; _rva = 0; }
    }

    /// <summary>
    /// With neither hook set, the call falls through Next to the original.
    /// </summary>
    static long Hook(nint mgr, nint offerRef, long a3, nint a4, long a5)
        => (Transfer ?? Sell)?.Invoke(mgr, offerRef, a3, a4, a5) ?? Next(mgr, offerRef, a3, a4, a5);

    /// <summary>The Sell hook or, with none, the original.</summary>
    internal static long Next(nint mgr, nint offerRef, long a3, nint a4, long a5)
        => (Sell ?? _orig)(mgr, offerRef, a3, a4, a5);

    /// <summary>The original, unhooked.</summary>
    internal static long Orig(nint mgr, nint offerRef, long a3, nint a4, long a5)
        => _orig(mgr, offerRef, a3, a4, a5);
}
