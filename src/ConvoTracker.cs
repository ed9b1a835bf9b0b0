/*
 * Records each conversation option the player picks by adding a Harmony postfix to FillEvent on
 * the three SpeakTo event-context types. Each call fills a Pick from the event, walks the owner
 * chain to find the clicked button, and keeps it in a shared list capped at the newest 200. It
 * also hands the exit flag and button to ConvoUi and logs the pick. Recent turns the latest picks
 * into dictionaries. Picks are recorded only after Install has patched at least one type.
 */
using System.Linq;
using HarmonyLib;
using FM.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using BepInEx.Logging;
using UnityEngine.UIElements;

namespace FmLlm;

/// <summary>
/// Conversation-pick tracking: patches SpeakToActionEventContext.FillEvent (and its quick/dropdown variants),
/// which fills SpeakToActionEvent with the clicked option's ActionId, and records ActionId/ResponseId,
/// the NPC and the exit-button flag per click.
/// </summary>
internal static class ConvoTracker
{
    /// <summary>
    /// One recorded click; T is seconds since startup, taken from realtimeSinceStartup.
    /// </summary>
    internal sealed class Pick
    {
        public float T;
        public string Context;
        public uint ActionId;
        public uint Event;
        public int ResponseId;
        public int ResponseActionId;
        public int NpcIndex = -1; // DatabaseRecordReference m_index of the event's NPC
        public bool Exit;
        public bool Quick;
        public bool Dropdown;
        public string OwnerType = "";
    }

    /// <summary>
    /// PostFill appends here and trims to 200 entries; Recent reads from the end.
    /// </summary>
    internal static readonly System.Collections.Generic.List<Pick> Picks = [];

    public static void Install(HarmonyLib.Harmony h)
    {
        // A type that cannot be found is skipped with a warning, so the other variants still get
        // patched.
        string[] names = { "FM.UI.SpeakToActionEventContext", "FM.UI.SpeakToQuickActionEventContext",
            "FM.UI.SpeakToDropdownActionEventContext" };

        foreach (string n in names)
        {
            System.Type? t = AccessTools.TypeByName(n);
            if (t == null)
            {
                Plugin.L.LogWarning($"ConvoTracker: game type {n} not found; its FillEvent is not patched");
                continue;
            }

            try
            {
                // DeclaredMethod looks only at methods declared on this type, so each variant
                // needs its own FillEvent to be patched.
                System.Reflection.MethodInfo? m = AccessTools.DeclaredMethod(t, "FillEvent");
                if (m == null)
                {
                    Plugin.L.LogWarning($"FillEvent not found on {t.Name}");
                    continue;
                }

                // A postfix runs after FillEvent, so evt already holds the clicked option's values
                // when PostFill reads it.
                h.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(typeof(ConvoTracker), nameof(PostFill))));
                Plugin.L.LogInfo($"Patched {t.Name}.FillEvent");
            }
            catch (System.Exception e) { Plugin.Err($"Patch {t.Name}.FillEvent failed", e); }
        }
    }

    // Context records the instance's runtime class, not just the patched base type.
    public static void PostFill(FM.UI.SpeakToActionEventContext __instance, SpeakToActionEvent evt)
    {
        try
        {
            // A null event records and logs nothing.
            if (evt == null) return;

            Pick p = new()
            {
                T = UnityEngine.Time.realtimeSinceStartup,
                Context = ((Il2CppSystem.Object)__instance)?.GetIl2CppType().Name ?? "?",
                ActionId = evt.ActionId,
                Event = evt.Event,
                ResponseId = evt.ResponseId,
                ResponseActionId = evt.ResponseActionId,
                Exit = evt.IsExitButton,
                Quick = evt.LaunchedFromQuickAction,
                Dropdown = evt.LaunchedFromDropdown
            };

            // The NPC has its own try block, so a failed read leaves -1 and the pick is still
            // kept.
            try { p.NpcIndex = evt.NPC?.m_index ?? -1; } catch { }

            // Walk up the Owner chain (at most 4 levels, through EventList wrappers) to the clicked SIButton.
            VisualElement? ownerButton = null;
            try
            {
                Il2CppObjectBase? owner = __instance.Owner;
                // Example: EventList, then EventList, then SIButton "Ok" gives
                // "EventList>EventList>SIButton:Ok" at d=2. Any other owner adds its type name and
                // stops the walk. Four EventLists end the walk with ownerButton still null.
                for (int d = 0; d < 4 && owner != null; d++)
                {
                    if (owner.TryCast<SIButton>() is { } button) { ownerButton = button; p.OwnerType = "SIButton:" + button.name; break; }
                    if (owner.TryCast<EventList>() is { } list) { p.OwnerType += "EventList>"; owner = list.Owner; }
                    else { p.OwnerType += owner.TryCast<Il2CppSystem.Object>()?.GetIl2CppType().Name ?? "?"; break; }
                }
            }
            catch (System.Exception e) { p.OwnerType += "err:" + e.Message; }

            Picks.Add(p);
            // At 201 entries the single oldest pick is removed.
            if (Picks.Count > 200) Picks.RemoveRange(0, Picks.Count - 200);

            // ownerButton may be null. The log below reads ConvoUi's LastPicked values after this
            // call.
            ConvoUi.OnNativePick(p.Exit, ownerButton);
            Plugin.L.LogInfo($"SpeakTo action: ctx={p.Context} action={p.ActionId} event={p.Event} response={p.ResponseId} responseAction={p.ResponseActionId} npc={p.NpcIndex} exit={p.Exit} quick={p.Quick} dropdown={p.Dropdown} owner={p.OwnerType} text='{ConvoUi.LastPickedText}' by={ConvoUi.LastPickedBy}");
        }
        catch (System.Exception e) { Plugin.Err("PostFill", e); }
    }

    /// <summary>
    /// Returns up to the last n picks, oldest first. If n is larger than the count, all picks come
    /// back. If n is zero or negative, the list is empty.
    /// </summary>
    public static System.Collections.Generic.List<object> Recent(int n)
    {
        return [.. Picks.Skip(System.Math.Max(0, Picks.Count - n)).Select(p => (object)new System.Collections.Generic.Dictionary<string, object>
        {
            // T is rounded to 0.1 s, and uid is 0 when no NPC index was read.
            ["t"] = System.Math.Round(p.T, 1), ["ctx"] = p.Context, ["action"] = p.ActionId,
            ["event"] = p.Event, ["response"] = p.ResponseId, ["responseAction"] = p.ResponseActionId,
            ["npcIndex"] = p.NpcIndex,
            ["uid"] = p.NpcIndex >= 0 ? GameData.UidFromPersonIndex(p.NpcIndex) : 0u,
            ["exit"] = p.Exit, ["quick"] = p.Quick, ["dropdown"] = p.Dropdown, ["owner"] = p.OwnerType
        })];
    }
}
