/*
 * Harmony prefixes on several TextEditingUtilities delete methods check the cursor and selection
 * indices before the original runs. When either index lies outside zero to the text length, both
 * are clamped and the fix is counted and logged. If the indices are still out of range after
 * clamping, or the check throws, the original is skipped and reports false. Install must run with
 * a Harmony instance before any guarding happens, and Fixed and Calls are static counters shared
 * by every patched method.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FmLlm
{
    // Clamps the cursor and selection indices of TextEditingUtilities into the text length
    // before its delete routines run, so an out-of-range index cannot make them fail.
    internal static class TextGuard
    {
        static readonly string[] Deletes = { "DeleteSelection", "Backspace", "Delete", "DeleteWordBack", "DeleteWordForward", "DeleteLineBack" };
        public static int Fixed, Calls;

        public static void Install(Harmony h)
        {
            foreach (string name in Deletes)
            {
                try
                {
                    MethodInfo m = AccessTools.Method(typeof(TextEditingUtilities), name);
                    // Names the type does not have are skipped without a log, so only the methods
                    // found get patched.
                    if (m == null) continue;
                    h.Patch(m, prefix: new HarmonyMethod(AccessTools.Method(typeof(TextGuard), nameof(PreDelete))));
                    Plugin.L.LogInfo($"Patched TextEditingUtilities.{name} (guard against out-of-range cursor)");
                }
                catch (Exception ex) { Plugin.L.LogWarning($"TextGuard {name} not installed: {ex.Message}"); }
            }
        }

        public static bool Clamp(TextEditingUtilities ed)
        {
            int len = ed.text?.Length ?? 0;
            int cur = ed.stringCursorIndex, sel = ed.stringSelectIndex;
            if (cur >= 0 && sel >= 0 && cur <= len && sel <= len) return true;
            Fixed++;
            // With text length 5, cursor 7 and select -1, this sets the cursor to 5 and the
            // selection to 0.
            ed.stringCursorIndex = Math.Clamp(cur, 0, len);
            ed.stringSelectIndex = Math.Clamp(sel, 0, len);
            int nc = ed.stringCursorIndex, ns = ed.stringSelectIndex;
            Plugin.L.LogWarning($"TextGuard: cursor {cur}/select {sel} outside text length {len}; clamped to {nc}/{ns}");
            return nc >= 0 && ns >= 0 && nc <= len && ns <= len;
        }

        static bool PreDelete(TextEditingUtilities __instance, ref bool __result)
        {
            Calls++;
            // Returning false from a Harmony prefix skips the original delete, so the caller
            // receives the false placed in __result.
            try { if (Clamp(__instance)) return true; __result = false; return false; }
            catch (Exception ex) { Plugin.L.LogWarning($"TextGuard: {ex.Message}"); __result = false; return false; }
        }
    }
}
