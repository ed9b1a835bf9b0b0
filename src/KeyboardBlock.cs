/*
 * Blocks keyboard-bound input actions through the game's InputManager while text is typed, then
 * undoes the blocks. On saves the current keyboard focus, forces it on and calls Refresh. Refresh
 * files a block under one requester key for each newly found enabled action that has a keyboard
 * binding and is not a pointer action. Off unblocks each recorded action, clears any remaining
 * requests from the requester and restores the saved focus. The static collections carry this
 * state between calls, and Arrows and State report on it.
 */
namespace FmLlm;

using System;
using System.Collections.Generic;
using System.Linq;
using SI.Core;
using SI.Input;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// While the player types, every enabled action that has a keyboard binding is blocked
/// through the game's input manager, and the manager is given keyboard focus. Off lifts
/// the blocks and restores the previous focus.
/// </summary>
static class KeyboardBlock
{
    /// <summary>
    /// Set at the start of On and cleared at the start of Off, so it shows the requested state even
    /// when a manager call throws.
    /// </summary>
    public static bool Active { get; private set; }

    // The requester that all our block requests are filed under.
    static readonly Il2CppSystem.Object Requester = new Il2CppSystem.Object();
    /// <summary>
    /// Created on the first Refresh that finds a manager, then reused for every block and unblock.
    /// </summary>
    static InputRequestKey _key;

    /// <summary>
    /// Holds the action objects that Off later unblocks one by one.
    /// </summary>
    static readonly List<InputAction> _blocked = new();
    /// <summary>
    /// Action ids as strings, so repeated Refresh calls skip actions already blocked.
    /// </summary>
    static readonly HashSet<string> _ids = new();
    /// <summary>
    /// Display-only and capped at 80 entries; Off does not clear it, so State still shows the last
    /// session's names.
    /// </summary>
    public static readonly List<string> BlockedNames = new();
    /// <summary>
    /// Holds only the most recent exception message and is never reset.
    /// </summary>
    public static string LastError = "";

    // Keyboard focus as it was before On.
    static bool _focusWas;
    /// <summary>
    /// Records that On actually took focus, so Off restores _focusWas only when it was saved.
    /// </summary>
    static bool _focusSet;

    // Pointer markings are not blocked, or the cursor itself would be gone.
    static readonly HashSet<string> PointerActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "Point", "Click", "RightClick", "MiddleClick", "ScrollWheel", "VirtualMouse",
        "VirtualMouseClick", "ToggleVirtualMouse", "TrackedDevicePosition",
        "TrackedDeviceOrientation", "TouchInput", "Swipe",
    };

    /// <summary>
    /// Looked up on every use and may be null, which each caller checks for.
    /// </summary>
    static InputManager Im => ManualSingleton<InputManager>.Instance;

    public static void On()
    {
        // With the setting off nothing is blocked and Active stays false, so a later Off does
        // nothing.
        if (!Plugin.BlockShortcuts.Value) return;
        // A repeat On keeps the saved focus and only blocks actions enabled since the last pass.
        if (Active) { Refresh(); return; }
        Active = true;
        _blocked.Clear();
        _ids.Clear();
        BlockedNames.Clear();
        try
        {
            var im = Im;
            if (im != null)
            {
                // Focus is saved before it is forced on; without a manager, focus is left alone
                // and _focusSet stays false.
                _focusWas = im.m_keyboardFocus;
                im.m_keyboardFocus = true;
                _focusSet = true;
            }
        }
        catch (Exception e) { LastError = e.Message; }
        Refresh();
        Plugin.L.LogInfo($"KeyboardBlock on: {_blocked.Count} keyboard actions blocked while typing (" +
            string.Join(", ", BlockedNames.Take(14)) + "…)");
    }

    public static void Refresh()
    {
        if (!Active) return;
        try
        {
            var im = Im;
            if (im == null) return;
            if (_key == null) _key = new InputRequestKey(Requester, "fmllm-typing");
            // Turns focus back on if it was switched off after On, but only when On took it.
            if (_focusSet && !im.m_keyboardFocus) im.m_keyboardFocus = true;

            var actions = new Il2CppSystem.Collections.Generic.List<InputAction>();
            InputSystem.ListEnabledActions(actions);
            for (int i = 0; i < actions.Count; i++)
            {
                var a = actions[i];
                var map = a.actionMap?.name ?? "";
                var id = a.id.ToString();
                // Actions are skipped when already blocked, when a pointer action by name, or when
                // they have no keyboard binding.
                if (_ids.Contains(id)) continue;
                if (PointerActions.Contains(a.name)) continue;
                if (!HasKeyboard(a)) continue;
                im.BlockInputAction(_key, a);
                _ids.Add(id);
                _blocked.Add(a);
                if (BlockedNames.Count < 80) BlockedNames.Add(map + "/" + a.name);
            }
        }
        catch (Exception e)
        {
            // An exception mid-loop keeps earlier blocks in place and recorded, and the next
            // Refresh retries the rest.
            LastError = e.Message;
            Plugin.L.LogWarning("KeyboardBlock: " + e.Message);
        }
    }

    public static void Off()
    {
        if (!Active) return;
        Active = false;
        try
        {
            var im = Im;
            if (im == null) return;
            foreach (var a in _blocked)
            {
                // Each unblock is guarded on its own, so one failure does not stop the others.
                try { im.UnblockInputAction(_key, a); }
                catch (Exception e) { LastError = e.Message; }
            }
            // Also everything ours that is still on the manager's lists.
            im.RemoveAllInputBlockRequestsFromRequester(Requester);
            if (_focusSet)
            {
                im.m_keyboardFocus = _focusWas;
                _focusSet = false;
            }
            Plugin.L.LogInfo($"KeyboardBlock off: {_blocked.Count} actions unblocked");
        }
        catch (Exception e)
        {
            LastError = e.Message;
            Plugin.L.LogWarning("KeyboardBlock off: " + e.Message);
        }
        // Cleared so the next On starts from an empty set.
        _blocked.Clear();
        _ids.Clear();
    }

    internal static bool HasKeyboard(InputAction a)
    {
        try
        {
            var binds = a.bindings;
            for (int i = 0; i < binds.Count; i++)
                if ((binds[i].effectivePath ?? "").StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase))
                    return true;
        }
        catch { }
        return false;
    }

    /// <summary>Every enabled action bound to an arrow key, with its block state.</summary>
    public static List<Dictionary<string, object>> Arrows()
    {
        var rows = new List<Dictionary<string, object>>();
        // An exception appends an error row after the rows gathered so far instead of failing the
        // call.
        try
        {
            var im = Im;
            var actions = new Il2CppSystem.Collections.Generic.List<InputAction>();
            InputSystem.ListEnabledActions(actions);
            for (int i = 0; i < actions.Count; i++)
            {
                var a = actions[i];
                var binds = new List<string>();
                var bs = a.bindings;
                for (int k = 0; k < bs.Count; k++) binds.Add(bs[k].effectivePath ?? "");
                // An action qualifies when any binding path contains "Arrow", in any case. Its row
                // reports the manager's own block state, whether our ids include it, and at most
                // 12 non-empty paths.
                bool arrow = binds.Any(p => p.Contains("Arrow", StringComparison.OrdinalIgnoreCase));
                if (!arrow) continue;
                rows.Add(new Dictionary<string, object>
                {
                    ["action"] = a.actionMap?.name + "/" + a.name,
                    ["enabled"] = a.enabled,
                    ["blockedByGame"] = im != null && im.IsBlocked(a),
                    ["ours"] = _ids.Contains(a.id.ToString()),
                    ["bindings"] = binds.Where(p => p.Length > 0).Take(12).ToList(),
                });
            }
        }
        catch (Exception e) { rows.Add(new Dictionary<string, object> { ["error"] = e.Message }); }
        return rows;
    }

    public static Dictionary<string, object> State()
    {
        int stillEnabled = 0;
        // A read failure leaves the count where it stopped, and focus falls back to false.
        try { foreach (var a in _blocked) if (a.enabled) stillEnabled++; } catch { }
        bool focus = false;
        try { focus = Im?.m_keyboardFocus ?? false; } catch { }
        return new Dictionary<string, object>
        {
            ["active"] = Active,
            ["blocked"] = _blocked.Count,
            ["stillEnabled"] = stillEnabled,
            ["keyboardFocus"] = focus,
            ["names"] = BlockedNames.ToList(),
            ["lastError"] = LastError,
        };
    }
}
