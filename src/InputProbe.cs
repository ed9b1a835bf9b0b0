using System.Collections.Generic;
using System.Linq;
using SI.Input;
using UnityEngine.InputSystem;

namespace FmLlm;

/// <summary>Diagnostics for the game's input layer. It reports the InputManager's
/// keyboard-focus flag and block requests, and the enabled InputActions grouped by map (at
/// most 25 names each). It also reports the focused widget and KeyboardBlock's state.</summary>
internal static class InputProbe
{
    /// <summary>
    /// "1" or "0" is written before the flag is read back, so the report shows the new value.
    /// </summary>
    public static Dictionary<string, object> State(string setKeyboardFocus)
    {
        var r = new Dictionary<string, object>();
        try
        {
            var im = SI.Core.ManualSingleton<InputManager>.Instance;
            if (im == null) { r["error"] = "no InputManager"; return r; }
            // "1"/"0" set the flag; anything else changes nothing, so the plain read stays
            // side-effect free.
            if (setKeyboardFocus == "1" || setKeyboardFocus == "0") im.m_keyboardFocus = setKeyboardFocus == "1";
            r["keyboardFocus"] = im.m_keyboardFocus;
            // -1 means the request list itself is null, not that it is empty.
            r["blockRequests"] = im.m_inputBlockRequests?.Count ?? -1;
        }
        catch (System.Exception ex) { r["imError"] = ex.Message; }
        // Each section has its own try, so a failure in one still leaves the other fields and the
        // focus report.
        try
        {
            var actions = new Il2CppSystem.Collections.Generic.List<InputAction>();
            InputSystem.ListEnabledActions(actions);
            var maps = new Dictionary<string, List<string>>();
            for (int i = 0; i < actions.Count; i++)
            {
                var a = actions[i];
                string map = a.actionMap?.name ?? "?";
                if (!maps.TryGetValue(map, out var list)) maps[map] = list = new List<string>();
                // Only the first 25 names per map are kept; enabledActions still counts every
                // action.
                if (list.Count < 25) list.Add(a.name);
            }
            r["enabledActions"] = actions.Count;
            r["maps"] = maps.ToDictionary(kv => kv.Key, kv => (object)kv.Value);
        }
        catch (System.Exception ex) { r["actionsError"] = ex.Message; }
        r["focused"] = ChatPanel.FocusedName();
        r["keyboardBlock"] = KeyboardBlock.State();
        return r;
    }
}
