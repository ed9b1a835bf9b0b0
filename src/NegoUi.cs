/*
 * Reads and operates the game's contract negotiation panel through Unity UIElements and Il2Cpp
 * interop. Rows walks the shown panel and turns each contract-terms element into a Row holding its
 * label, shown value, raw number, status, lock and controls. ContractLines, State, the promises
 * watch and the gate in CheckWhitelist all build on those rows. Each call of Tick runs the gate,
 * the promises watch, one step of the queued add, pick or remove operation held in _op, and a
 * value queued by Type. Operations are time-paced state machines that record their outcome in
 * Op.Result, and a new one can start only after the previous one has finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm
{
    internal static partial class NegoUi
    {
        /// <summary>
        /// Tool picks, among the tracked panels, only those whose Id equals this value.
        /// </summary>
        public const string PanelId = "ContractNegotiationTool";


        #region Table
        //----------------------------------------------------------- reading
        private static int _iconWarns;

        /// <summary>
        /// Realtime before which WatchPromisesTimed skips its look; each look pushes it 0.5 s
        /// ahead.
        /// </summary>
        private static float _pwNext;
        /// <summary>
        /// Pointer and show count of the panel being watched; when either differs from the tool's,
        /// WatchPromises starts a fresh watch.
        /// </summary>
        private static nint _pwPanel;
        /// <summary>
        /// Number of looks in a row that came out equal to the one before; a record happens when it
        /// reaches 2.
        /// </summary>
        private static int _pwStable;
        /// <summary>
        /// Looks since the current watch began; once it passes 600 (about 300 s at 0.5 s a look)
        /// the timed watch stops for that showing, and State reports it as stopped.
        /// </summary>
        private static int _pwTries;
        /// <summary>
        /// Counts how many extra attempts were made to read the player line while _pwId was still
        /// empty; it stops at 20.
        /// </summary>
        private static int _pwIdTries;
        /// <summary>
        /// The agent's lines as they stood at the last recorded or confirmed table, used to tell an
        /// agent reply from the manager's own edit.
        /// </summary>
        private static string _pwAgentSig;
        /// <summary>
        /// Label-to-value table of the first settled promises page; null until then and after a
        /// player change.
        /// </summary>
        internal static Dictionary<string, string> PromisesFirst;
        /// <summary>
        /// Latest settled table recorded after the agent's lines changed; null until one is seen.
        /// </summary>
        internal static Dictionary<string, string> PromisesAgent;
        /// <summary>
        /// Raised by one with each record, so a reader can notice a new table by comparing numbers.
        /// </summary>
        internal static int PromisesSeq;
        /// <summary>
        /// Set when a settled table changed while the agent's lines stayed the same; cleared when
        /// the player changes.
        /// </summary>
        private static bool _pwEdited;
        /// <summary>
        /// Count, total and maximum duration of the timed looks, reported in State and in the
        /// periodic log line.
        /// </summary>
        private static int _pwCount;
        private static double _pwMsSum;
        private static double _pwMsMax;
        /// <summary>
        /// Realtime of the next statistics log line; lines are spaced 30 s apart.
        /// </summary>
        private static float _pwLogNext;
        /// <summary>
        /// After the first exception in WatchPromises is reported, later ones are only counted as
        /// looks.
        /// </summary>
        private static bool _pwFailed;
        /// <summary>
        /// Together with _pwPanel, identifies which showing of the panel the watch belongs to.
        /// </summary>
        private static int _pwShows = -1;
        /// <summary>
        /// Player text read from the club-player-text element; empty while it is unknown.
        /// </summary>
        private static string _pwId = "";
        /// <summary>
        /// Value queued by Type; Tick writes it three frames after the combobox was clicked, then
        /// clears it.
        /// </summary>
        private static Pending _pending;

        /// <summary>
        /// Whole-caption match, in three languages, for both promise-page buttons; the optional
        /// character between CJK characters and the optional whitespace in the Korean form let a
        /// spacer inside the caption still match. Input is passed through Bare first.
        /// </summary>
        private static readonly Regex PromisePageButton = new Regex(
            @"^(确.?定.?承.?诺|建.?议.?约.?定|Finalise Promises|Suggest Promises|약속\s*확정|제안\s*약속)$");
        /// <summary>
        /// Matches only the suggest-promises caption, in the same three forms.
        /// </summary>
        private static readonly Regex SuggestButton =
            new Regex(@"^(建.?议.?约.?定|Suggest Promises|제안\s*약속)$");
        /// <summary>
        /// Matches the negotiate-contract caption; WatchPromises passes this result to NegoStage as
        /// the settled flag.
        /// </summary>
        private static readonly Regex SettledButton =
            new Regex(@"^(合.?同.?谈.?判|Negotiate Contract|계약\s*협상)$");
        /// <summary>
        /// Matches either the suggest-terms or the finalise-deal caption, in three languages.
        /// </summary>
        private static readonly Regex TermsButton =
            new Regex(@"^(推.?荐.?条.?款|确.?认.?协.?议|Suggest Terms|Finalise Deal|요구\s*사항\s*제안|협상\s*확정)$");

        /// <summary>
        /// Release-clause labels that take no value: a text row carrying one is present simply by
        /// being on the table. Entries are stored through FlagKey, so lookups ignore spacing,
        /// zero-width spaces and case.
        /// </summary>
        private static readonly HashSet<string> FlagClauses = new HashSet<string>(new[]
        {
            "伤病解约条款", "Injury Release Clause", "부상 시 방출 조항",
            "职员工作机会解约条款", "收到职员报价解约条款", "非球员职位解约条款",
            "Non-Playing Job Offer Release Clause", "비선수 직책 제의 방출 조항",
            "비선수 직책 제안 방출 조항", "비선수 직책 제의 시 방출 허용",
        }.Select(FlagKey));

        /// <summary>
        /// One contract row as read in a single pass of ReadRow; element references point into the
        /// live tree, and every Rows call builds new Row objects.
        /// </summary>
        internal sealed class Row
        {
            /// <summary>
            /// Position of the row in document order within one Rows result; Find and AdvanceAdd
            /// compare rows by it.
            /// </summary>
            public int Index;
            public string Label = "";
            public string Sub = "";
            /// <summary>
            /// For money rows the combobox preview text, for choice rows the dropdown text,
            /// otherwise the texts right of the label joined by " | ".
            /// </summary>
            public string Value = "";
            public long? Raw;           // the LongField's value inside the FMCombobox, if any
            public string Status = "";  // contract-negotiation-status-*
            public bool Locked;
            public bool Tick;
            public bool Warning;
            public bool DeleteEnabled;  // delete icon present and not disabled
            /// <summary>
            /// The row's worldBound formatted by UiTracker.Fmt, reported in State.
            /// </summary>
            public string Rect = "";
            public VisualElement El;
            public VisualElement Combo;          // FMCombobox, if present
            public LongField Field;
            public Button Minus, Plus;
            public int Inputs;                   // interactive controls inside the row
            public bool Flag;                    // label is a flag clause (FlagClauses)
            public List<string> LockColours = new List<string>();  // *-icon-colour / *-icon-color
            public VisualElement ChoiceDrop;     // SIDropdown inputs-combobox{N}, if present
            public string ValuePath = "";        // the FMCombobox's binding path (which field it edits)
            public VisualElement DeleteIcon;     // delete_small button in this row or matched to it by geometry, if any
            public List<string> Keys = new List<string>();      // bind keys under the row, in hex
            /// <summary>
            /// "money" when a combobox was found, else "choice" when a dropdown was found, else
            /// "text"; a row with both counts as money.
            /// </summary>
            public string Kind = "text";
            /// <summary>
            /// Set only for money rows that also carry a dropdown: that dropdown's visible text.
            /// </summary>
            public string Target = "";
        }

        /// <summary>
        /// Outcome text of the last Type or deferred Set; Type empties it while the value is still
        /// queued, so an empty value means pending.
        /// </summary>
        internal static string LastTypeResult = "";

        /// <summary>
        /// A Type request waiting to be written; Frame is the frame on which the selection field
        /// was clicked.
        /// </summary>
        private sealed class Pending
        {
            public string Label;
            public int Nth;
            public long Value;
            public int Frame;
        }

        /// <summary>
        /// Removes whitespace and zero-width spaces and lowers the case, so "Injury Release Clause"
        /// and "injury  release clause" give the same key; null gives "".
        /// </summary>
        private static string FlagKey(string label)
        {
            return Regex.Replace(label ?? "", "[\\s\u200B]", "").ToLowerInvariant();
        }

        /// <summary>
        /// Keeps only panels still attached to a panel and shown, and returns the one seen most
        /// recently by LastT, or null. A panel whose check throws is dropped rather than failing
        /// the whole lookup.
        /// </summary>
        public static UiTracker.SiPanel Tool()
        {
            return UiTracker.SiPanels.Values
                .Where(r => r.Id == PanelId)
                .Where(r =>
                {
                    try { return r.El.panel != null && UiTracker.Shown(r.El); }
                    catch { return false; }
                })
                .OrderByDescending(r => r.LastT)
                .FirstOrDefault();
        }

        /// <summary>
        /// Lazy depth-first walk over hierarchy children with an explicit stack, so deep trees
        /// cannot overflow the call stack. Children are pushed in reverse so they come out in their
        /// own order. The root is yielded first, and once max elements have been yielded the walk
        /// stops silently.
        /// </summary>
        internal static IEnumerable<VisualElement> Descendants(VisualElement root, int max = 40000)
        {
            var stack = new Stack<VisualElement>();
            stack.Push(root);
            int n = 0;
            while (stack.Count > 0 && n++ < max)
            {
                var el = stack.Pop();
                yield return el;
                for (int i = el.hierarchy.childCount - 1; i >= 0; i--)
                    stack.Push(el.hierarchy.ElementAt(i));
            }
        }

        /// <summary>
        /// Counts an element as visible only if both sides of its world box exceed one pixel and
        /// UiTracker.Shown agrees; any exception counts as not visible.
        /// </summary>
        internal static bool Visible(VisualElement el)
        {
            try
            {
                var r = el.worldBound;
                return r.width > 1f && r.height > 1f && UiTracker.Shown(el);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the cleaned text of the first SIText among the first 400 elements under root
        /// (root included) that passes pick and is not empty after cleaning; returns "" when none
        /// does.
        /// </summary>
        internal static string TextIn(VisualElement root, Func<VisualElement, bool> pick)
        {
            foreach (var d in Descendants(root, 400))
            {
                if (UiTracker.TypeName(d) == "SIText" && pick(d))
                {
                    string text = ConvoUi.Clean(d.TryCast<TextElement>()?.text);
                    if (text.Length > 0)
                        return text;
                }
            }
            return "";
        }

        /// <summary>
        /// One walk gathers both the term rows and every visible small delete icon. Icons found
        /// inside a row are attached by ReadRow; the rest are then matched to rows by position. A
        /// matching failure is logged, at most three times, and the rows are still returned.
        /// </summary>
        public static List<Row> Rows(VisualElement root)
        {
            var rows = new List<Row>();
            var deletes = new List<VisualElement>();
            foreach (var d in Descendants(root, 40000))
            {
                string cls = UiTracker.Classes(d);
                if (cls.Contains("ui-concepts-delete_small") && Visible(d))
                    deletes.Add(d);
                if (cls.Contains("frames-contract-terms") && Visible(d))
                    rows.Add(ReadRow(d, cls, rows.Count));
            }
            try
            {
                MatchDeleteIcons(rows, deletes);
            }
            catch (Exception e)
            {
                if (_iconWarns++ < 3)
                    Plugin.L.LogWarning("NegoUi delete icons: " + e.Message);
            }
            return rows;
        }

        /// <summary>
        /// Gives each row that has no icon yet the nearest unclaimed icon to its right. The icon's
        /// left edge must lie past the row's left edge and within 8 px of its right edge, and its
        /// vertical centre must be within half a row height of the row's centre. Example: a row
        /// with y 100 and height 40 has its centre at 120, so an icon centred at 139 fits and one
        /// centred at 140 does not.
        /// </summary>
        internal static void MatchDeleteIcons(List<Row> rows, List<VisualElement> deletes)
        {
            // Icons already attached inside rows start as claimed, so no icon serves two rows;
            // rows earlier in the list claim first.
            var taken = new HashSet<nint>(rows.Where(r => r.DeleteIcon != null).Select(r => r.DeleteIcon.Pointer));
            foreach (var row in rows)
            {
                if (row.DeleteIcon != null || row.El == null)
                    continue;
                Rect rb = row.El.worldBound;
                float my = rb.y + rb.height / 2f;
                var icon = deletes
                    .Where(d => !taken.Contains(d.Pointer)
                                && d.worldBound.x > rb.x
                                && d.worldBound.x < rb.xMax + 8f
                                && Math.Abs(d.worldBound.y + d.worldBound.height / 2f - my) < rb.height / 2f)
                    .OrderBy(d => Math.Abs(d.worldBound.y + d.worldBound.height / 2f - my))
                    .FirstOrDefault();
                if (icon != null)
                {
                    taken.Add(icon.Pointer);
                    row.DeleteIcon = icon;
                    row.DeleteEnabled = DeleteUsable(icon);
                }
            }
        }

        /// <summary>
        /// An icon is usable when neither it nor its parent has a class containing "disabled" (a
        /// substring test, so "unity-disabled" counts too); null gives false. If reading the
        /// classes throws, any non-null icon counts as usable.
        /// </summary>
        internal static bool DeleteUsable(VisualElement del)
        {
            try
            {
                return del != null && !UiTracker.Classes(del).Contains("disabled")
                       && (del.parent == null || !UiTracker.Classes(del.parent).Contains("disabled"));
            }
            catch { return del != null; }
        }

        /// <summary>
        /// Builds a Row from one contract-terms element: status from its classes, texts, one scan
        /// for markers and controls, then the numeric field, kind, flag, target, bind keys, binding
        /// path and shown value, in that order, since Kind and Flag depend on the controls found.
        /// </summary>
        internal static Row ReadRow(VisualElement el, string cls, int index)
        {
            var row = new Row { Index = index, El = el, Rect = UiTracker.Fmt(el.worldBound) };
            // If several status classes are present, the last one wins.
            foreach (string c in cls.Split(' '))
            {
                if (c.StartsWith("contract-negotiation-status-"))
                    row.Status = c.Substring("contract-negotiation-status-".Length);
            }
            row.Label = TextIn(el, d => d.name == "primary-text");
            row.Sub = TextIn(el, d => d.name == "secondary-text");
            foreach (var d in Descendants(el, 600))
            {
                string type = UiTracker.TypeName(d);
                string name = d.name ?? "";
                string classes = UiTracker.Classes(d);
                // Tick and warning count only while visible, but a closed padlock sets Locked even
                // when hidden.
                if (name == "tick-visible" && Visible(d))
                    row.Tick = true;
                if (name == "warning-visible" && Visible(d))
                    row.Warning = true;
                if (classes.Contains("padlock-closed"))
                {
                    row.Locked = true;
                    foreach (string c in classes.Split(' '))
                    {
                        if ((c.EndsWith("-icon-colour") || c.EndsWith("-icon-color")) && !row.LockColours.Contains(c))
                            row.LockColours.Add(c);
                    }
                }
                // The first visible combobox, dropdown and delete icon are kept; Minus and Plus
                // have no such guard, so the last visible stepper of each kind wins.
                if (row.Combo == null && type == "FMCombobox" && Visible(d))
                    row.Combo = d;
                if (classes.Contains("si-combobox__lower-button") && Visible(d))
                    row.Minus = d.TryCast<Button>();
                if (classes.Contains("si-combobox__raise-button") && Visible(d))
                    row.Plus = d.TryCast<Button>();
                if (row.ChoiceDrop == null && type == "SIDropdown" && name.StartsWith("inputs-combobox") && Visible(d))
                    row.ChoiceDrop = d;
                if (row.DeleteIcon == null && classes.Contains("ui-concepts-delete_small") && Visible(d))
                    row.DeleteIcon = d;
                // Inputs counts controls whether visible or not; && binds tighter than ||, so a
                // dropdown counts only when its name also starts with inputs-combobox.
                if (type == "FMCombobox" || type.EndsWith("LongField")
                    || type == "SIDropdown" && name.StartsWith("inputs-combobox")
                    || classes.Contains("si-combobox__lower-button") || classes.Contains("si-combobox__raise-button"))
                    row.Inputs++;
            }
            // Only reflects an icon found inside the row; MatchDeleteIcons later fills in rows
            // left without one.
            row.DeleteEnabled = DeleteUsable(row.DeleteIcon);
            if (row.Combo != null)
            {
                foreach (var inner in Descendants(row.Combo, 300))
                {
                    // The first LongField under the combobox becomes the editable field; Raw is
                    // its value at reading time.
                    var field = inner.TryCast<LongField>();
                    if (field != null)
                    {
                        row.Field = field;
                        row.Raw = field.value;
                        break;
                    }
                }
            }
            row.Kind = row.Combo != null ? "money" : row.ChoiceDrop != null ? "choice" : "text";
            // Only text rows with a label can be flags, so a release clause that grew a control is
            // not treated as one.
            row.Flag = row.Label.Length > 0 && row.Kind == "text" && FlagClauses.Contains(FlagKey(row.Label));
            if (row.Combo != null && row.ChoiceDrop != null)
                row.Target = TextIn(row.ChoiceDrop, d => Visible(d));
            // Each bind key's first item is written as upper-case hex.
            foreach (var key in UiTracker.BindKeysUnder(el, 8))
                row.Keys.Add(key.Item1.ToString("X"));
            // A failed cast or binding read leaves ValuePath as "".
            try
            {
                if (row.Combo != null)
                    row.ValuePath = row.Combo.TryCast<FM.UI.Widgets.FMCombobox>()?.ValueBinding.Path ?? "";
            }
            catch { }
            row.Value = row.Combo != null
                ? TextIn(row.Combo, d => UiTracker.Classes(d).Contains("si-combobox__preview-element"))
                : row.ChoiceDrop != null
                    ? TextIn(row.ChoiceDrop, d => Visible(d))
                    : "";
            // Fallback for rows with no control text: texts whose left edge lies more than 300 px
            // right of the row's left edge, excluding the label and sub-label. Example: a row at x
            // 50 takes texts starting past x 350.
            if (row.Value.Length == 0)
            {
                float labelRight = el.worldBound.x + 600f;
                var texts = Descendants(el, 600)
                    .Where(d => UiTracker.TypeName(d) == "SIText" && Visible(d)
                                && d.worldBound.x > labelRight - 300f
                                && d.name != "primary-text" && d.name != "secondary-text")
                    .Select(d => ConvoUi.Clean(d.TryCast<TextElement>()?.text))
                    .Where(t => t.Length > 0)
                    .ToList();
                row.Value = string.Join(" | ", texts);
            }
            return row;
        }

        /// <summary>
        /// Gives rows with repeated labels distinct keys: labels A, B, A become "A", "B" and
        /// "A（第2项）". The counter is kept per label text, empty labels included, and rows keep their
        /// order.
        /// </summary>
        internal static List<(Row, string)> Keyed(List<Row> rows)
        {
            var seen = new Dictionary<string, int>();
            var keyed = new List<(Row, string)>();
            foreach (var row in rows)
            {
                seen.TryGetValue(row.Label, out int n);
                seen[row.Label] = n + 1;
                keyed.Add((row, n == 0 ? row.Label : $"{row.Label}（第{n + 1}项）"));
            }
            return keyed;
        }

        /// <summary>
        /// Returns null when the panel is not shown. Rows without a label, and rows with nothing to
        /// show even after the fallbacks, are left out.
        /// </summary>
        internal static List<string> ContractLines()
        {
            var tool = Tool();
            if (tool == null)
                return null;
            var lines = new List<string>();
            foreach (var (row, key) in Keyed(Rows(tool.El)))
            {
                if (row.Label.Length == 0)
                    continue;
                string value = row.Value;
                // With no shown text, a positive raw number is written out: 1250000 becomes
                // "1.25M" and 2500 becomes "2.5K" in English, while otherwise it is counted in
                // units of ten thousand, so 1250000 becomes "€125万". Zero and negative values are
                // not written.
                if (value.Length == 0 && row.Raw is long g && g > 0)
                {
                    value = Lang.En
                        ? (g >= 1000000 ? $"{g / 1e6:0.##}M" : g >= 1000 ? $"{g / 1000d:0.##}K" : $"{g}")
                        : (g >= 10000 ? $"€{g / 10000d:0.##}万" : $"€{g}");
                }
                if (value.Length == 0 && row.Flag)
                    value = Lang.T("有此条款", "clause included", "포함됨");
                if (value.Length == 0)
                    continue;
                // In English the numbered suffix from Keyed is rewritten, so "A（第2项）" becomes "A
                // (2)", and the sub-label goes in plain parentheses.
                if (Lang.En)
                    lines.Add(Regex.Replace(key, "（第(\\d+)项）$", " ($1)") + (row.Sub.Length > 0 ? " (" + row.Sub + ")" : "") + ": " + value);
                else
                    lines.Add(key + (row.Sub.Length > 0 ? "（" + row.Sub + "）" : "") + "：" + value);
            }
            return lines;
        }

        /// <summary>
        /// The agent's lines are the visible texts whose left edge lies in the rightmost fifth of
        /// root, read top to bottom; for a root at x 0 with width 1000 that means x 800 and beyond.
        /// </summary>
        public static List<string> AgentLines(VisualElement root)
        {
            float xMin = root.worldBound.x + root.worldBound.width * 0.8f;
            return Descendants(root, 40000)
                .Where(d => UiTracker.TypeName(d) == "SIText" && Visible(d) && d.worldBound.x >= xMin)
                .OrderBy(d => d.worldBound.y)
                .Select(d => ConvoUi.Clean(d.TryCast<TextElement>()?.text))
                .Where(t => t.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Each visible button's caption is the first non-empty text inside it; captions of 20
        /// characters or more are dropped, and each caption is listed once, in document order.
        /// </summary>
        public static List<string> Buttons(VisualElement root)
        {
            return Descendants(root, 40000)
                .Where(d => d.TryCast<Button>() != null && Visible(d))
                .Select(d => TextIn(d, _ => true))
                .Where(t => t.Length > 0 && t.Length < 20)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Snapshot for outside readers; "tool" is null when the panel is not shown. The recorded
        /// promise tables are given out only when SameWatch says they belong to this panel or
        /// player, otherwise null and sequence 0.
        /// </summary>
        public static Dictionary<string, object> State()
        {
            var tool = Tool();
            if (tool == null)
                return new Dictionary<string, object> { ["tool"] = null };
            // The title is the first visible text whose class contains heading or title, or "" if
            // none.
            string title = TextIn(tool.El, d => Visible(d) && (UiTracker.Classes(d).Contains("heading") || UiTracker.Classes(d).Contains("title")));
            bool same = SameWatch(tool);
            var rows = Rows(tool.El);
            return new Dictionary<string, object>
            {
                ["tool"] = tool.Id,
                ["title"] = title,
                ["tableSig"] = ContractSig(rows),
                ["rows"] = rows.Select<Row, object>(r => new Dictionary<string, object>
                {
                    ["i"] = r.Index,
                    ["label"] = r.Label,
                    ["sub"] = r.Sub,
                    ["value"] = r.Value,
                    ["raw"] = r.Raw,
                    ["status"] = r.Status,
                    ["locked"] = r.Locked,
                    ["tick"] = r.Tick,
                    ["warning"] = r.Warning,
                    ["steppers"] = r.Minus != null && r.Plus != null,
                    ["rect"] = r.Rect,
                    ["keys"] = r.Keys,
                    ["valuePath"] = r.ValuePath,
                    ["kind"] = r.Kind,
                    ["target"] = r.Target,
                    ["deletable"] = r.DeleteIcon != null,
                    ["game"] = RowValue.Game(r),
                    ["lockColours"] = r.LockColours,
                    ["deleteEnabled"] = r.DeleteEnabled,
                    ["flag"] = r.Flag,
                    ["inputs"] = r.Inputs,
                }).ToList(),
                ["agent"] = AgentLines(tool.El),
                ["buttons"] = Buttons(tool.El),
                ["lastType"] = LastTypeResult,
                ["op"] = OpState(),
                ["promisesFirst"] = same ? PromisesFirst : null,
                ["promisesAgent"] = same ? PromisesAgent : null,
                ["promisesSeq"] = same ? PromisesSeq : 0,
                ["promisesWatch"] = new Dictionary<string, object>
                {
                    ["looks"] = _pwCount,
                    ["avgMs"] = _pwCount > 0 ? Math.Round(_pwMsSum / _pwCount, 2) : 0d,
                    ["maxMs"] = Math.Round(_pwMsMax, 2),
                    ["stopped"] = _pwTries > 600,
                },
            };
        }

        /// <summary>
        /// Removes zero-width spaces and trims; null gives "". The button regexes and TableNow both
        /// go through it.
        /// </summary>
        private static string Bare(string s)
        {
            return (s ?? "").Replace("\u200B", "").Trim();
        }

        internal static bool IsTermsButton(string b)
        {
            return TermsButton.IsMatch(Bare(b));
        }

        internal static bool IsSettledButton(string b)
        {
            return SettledButton.IsMatch(Bare(b));
        }

        internal static bool IsPromisesButton(string b)
        {
            return PromisePageButton.IsMatch(Bare(b));
        }

        /// <summary>
        /// Finds the player line that tells one negotiation from another: the first non-empty
        /// club-player-text among the first 6000 elements, or "".
        /// </summary>
        private static string WatchId(VisualElement root)
        {
            foreach (var d in Descendants(root, 6000))
            {
                if (d.name == "club-player-text" && UiTracker.TypeName(d) == "SIText")
                {
                    string text = ConvoUi.Clean(d.TryCast<TextElement>()?.text);
                    if (text.Length > 0)
                        return text;
                }
            }
            return "";
        }

        /// <summary>
        /// True for the very showing being watched, or for any panel whose player line is non-empty
        /// and equals the remembered one, so reopening the panel for the same player still exposes
        /// its records.
        /// </summary>
        private static bool SameWatch(UiTracker.SiPanel tool)
        {
            if (tool.El.Pointer == _pwPanel && tool.Shows == _pwShows)
                return true;
            string id = WatchId(tool.El);
            return id.Length > 0 && id == _pwId;
        }

        /// <summary>
        /// Looks at most every 0.5 s and not at all when the panel is gone. After 600 looks on the
        /// same showing it stops until a new panel or showing appears, which WatchPromises detects
        /// and uses to reset the count. Times every look for the statistics and logs them every 30
        /// s.
        /// </summary>
        private static void WatchPromisesTimed()
        {
            if (Time.realtimeSinceStartup < _pwNext)
                return;
            _pwNext = Time.realtimeSinceStartup + 0.5f;
            var tool = Tool();
            if (tool == null)
                return;
            if (_pwTries > 600 && tool.El.Pointer == _pwPanel && tool.Shows == _pwShows)
                return;
            var sw = Stopwatch.StartNew();
            try
            {
                WatchPromises(tool);
            }
            catch (Exception e)
            {
                // Only the first exception is reported; later ones still count as timed looks.
                if (!_pwFailed)
                    Plugin.Err("WatchPromises", e);
                _pwFailed = true;
            }
            double ms = sw.Elapsed.TotalMilliseconds;
            _pwCount++;
            _pwMsSum += ms;
            if (ms > _pwMsMax)
                _pwMsMax = ms;
            if (Time.realtimeSinceStartup >= _pwLogNext)
            {
                _pwLogNext = Time.realtimeSinceStartup + 30f;
                Plugin.L.LogInfo($"WatchPromises: {_pwCount} looks, avg {_pwMsSum / _pwCount:F2} ms, max {_pwMsMax:F2} ms, seq {PromisesSeq}"
                                 + (_pwTries > 600 ? ", stopped" : ""));
            }
        }

        // The look before, for telling a settled page from one still drawing.
        private static string _pwLook = "";

        /// <summary>
        /// One look at the promises page. The table as first seen settled is PromisesFirst; a
        /// settled table that differs from the last one recorded after the agent's lines changed is
        /// PromisesAgent (the same change with his lines unchanged is the manager's own edit). Each
        /// record bumps PromisesSeq. A new panel or showing starts the watch again, and only another
        /// player drops what was seen.
        /// </summary>
        private static void WatchPromises(UiTracker.SiPanel tool)
        {
            // A new panel or showing resets the counters and the stored look. Recorded tables are
            // cleared only when the player line is empty or names another player.
            if (tool.El.Pointer != _pwPanel || tool.Shows != _pwShows)
            {
                _pwPanel = tool.El.Pointer; _pwShows = tool.Shows;
                _pwTries = 0; _pwIdTries = 0; _pwStable = 0; _pwLook = "";
                string id = WatchId(tool.El);
                if (id.Length == 0 || id != _pwId)
                {
                    _pwId = id; PromisesFirst = null; PromisesAgent = null; _pwAgentSig = null; _pwEdited = false;
                }
            }
            // Counts this look against the 600-look limit checked by WatchPromisesTimed.
            _pwTries++;
            // The player line can be drawn after the page: it is read again for up to 20 looks.
            if (_pwId.Length == 0 && _pwIdTries < 20) { _pwIdTries++; _pwId = WatchId(tool.El); }
            // A single walk yields both the button captions and the agent's lines.
            var (buttons, agent) = ButtonsAndAgent(tool.El);
            bool promises = buttons.Any(IsPromisesButton);
            bool terms = buttons.Any(IsTermsButton), settled = buttons.Any(IsSettledButton);
            // A page that is not surely the promises page records nothing.
            if (!NegoStage.OnPromisesPage(Rows(tool.El), promises, terms, settled, false, "watch")) { _pwStable = 0; _pwLook = ""; return; }
            // Labels are keys, so when two rows share a label, the later one's value overwrites
            // the earlier.
            var table = TableNow(tool.El);
            string agentSig = string.Join("\n", agent);
            // The separator keeps the agent part and the table part from running together, so a
            // change in either gives a different look.
            string look = agentSig + "\u0001" + string.Join("\n", table.Select(kv => kv.Key + "=" + kv.Value));
            if (look != _pwLook) { _pwLook = look; _pwStable = 0; return; }
            // Three equal looks in a row (a second) mean the page has settled; it is handled once.
            if (++_pwStable != 2 || table.Count == 0) return;
            // The first settled table is taken as the starting point, together with the agent's
            // lines at that moment.
            if (PromisesFirst == null) { PromisesFirst = table; _pwAgentSig = agentSig; PromisesSeq++; return; }
            var last = PromisesAgent ?? PromisesFirst;
            // A table equal to the last record is no news, but the agent's lines are re-anchored,
            // so a later reply is judged against them.
            if (table.Count == last.Count && table.All(kv => last.TryGetValue(kv.Key, out var v) && v == kv.Value)) { _pwAgentSig = agentSig; return; }
            // A changed table counts as the agent's answer only if his lines changed since the
            // last anchor; otherwise it is marked as an edit and not recorded.
            if (agentSig != _pwAgentSig) { PromisesAgent = table; _pwAgentSig = agentSig; PromisesSeq++; }
            else _pwEdited = true;
        }

        /// <summary>
        /// Gives the same results as Buttons and AgentLines from one walk; an element taken as a
        /// button is not also read as agent text.
        /// </summary>
        private static (List<string>, List<string>) ButtonsAndAgent(VisualElement root)
        {
            var buttons = new List<string>();
            var agent = new List<(float, string)>();
            float xMin = root.worldBound.x + root.worldBound.width * 0.8f;
            foreach (var d in Descendants(root, 40000))
            {
                if (d.TryCast<Button>() != null && Visible(d))
                {
                    string text = TextIn(d, _ => true);
                    if (text.Length > 0 && text.Length < 20 && !buttons.Contains(text))
                        buttons.Add(text);
                }
                else if (UiTracker.TypeName(d) == "SIText" && d.worldBound.x >= xMin && Visible(d))
                {
                    string text = ConvoUi.Clean(d.TryCast<TextElement>()?.text);
                    if (text.Length > 0)
                        agent.Add((d.worldBound.y, text));
                }
            }
            return (buttons, agent.OrderBy(a => a.Item1).Select(a => a.Item2).ToList());
        }

        /// <summary>
        /// Builds the label-to-value table of the watch from rows that have a label, using Bare on
        /// both sides.
        /// </summary>
        private static Dictionary<string, string> TableNow(VisualElement root)
        {
            var table = new Dictionary<string, string>();
            foreach (var row in Rows(root).Where(r => r.Label.Length > 0))
                table[Bare(row.Label)] = Bare(row.Value);
            return table;
        }

        /// <summary>
        /// Removes every whitespace character and lowers the case; null gives "".
        /// </summary>
        private static string Squash(string s)
        {
            return new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Prefix test that ignores spacing and case: text "Until 30 June" starts with want
        /// "until30". An empty want never matches.
        /// </summary>
        internal static bool OptionStarts(string text, string want)
        {
            return want.Length > 0 && Squash(text).StartsWith(Squash(want), StringComparison.Ordinal);
        }

        /// <summary>
        /// Unlabelled rows take no part in the signature, so stray frames without text do not
        /// change it.
        /// </summary>
        private static string ContractSig(List<Row> rows)
        {
            return FormSigCore.ContractSig(rows.Where(r => r.Label.Length > 0)
                .Select(r => (r.Label, r.Sub, r.Target, r.Value, r.Raw)));
        }

        #endregion

        #region Control
        //----------------------------------------------------------- actions
        private sealed class Op
        {
            /// <summary>
            /// Only one operation exists at a time; the Advance methods read and write these fields
            /// from tick to tick.
            /// </summary>
            public string Kind = "";        // add | pick | remove
            public string Menu = "";
            public string Label = "";
            public int Nth;
            public string Option = "";
            public string[] Path = Array.Empty<string>();
            /// <summary>
            /// Step indexes Path for add; Phase is the stage within the kind; Tries counts waits at
            /// the current stage and is reset when a step succeeds.
            /// </summary>
            public int Step, Phase, Tries;
            /// <summary>
            /// Realtime before which AdvanceOp leaves the operation alone; every stage sets it to
            /// pace the next one.
            /// </summary>
            public float Due;
            public VisualElement Clicked, StepEl;     // Clicked: what opened the menu; StepEl: the entry last clicked
            /// <summary>
            /// The entry-content check runs until TypeOk is set, then is skipped for the rest of
            /// the operation; TypeTries counts its polls.
            /// </summary>
            public int TypeTries;
            public bool TypeOk;
            /// <summary>
            /// Signatures of all rows before the operation, compared afterwards to find the added
            /// or removed row.
            /// </summary>
            public List<string> Before = new List<string>();
            public string Target = "";            // remove: the row's sig before the click
            public string Expect = "";     // what the menu entry must hold, checked before clicking
            /// <summary>
            /// Path text hovered last; an entry is clicked only on the tick after it was hovered.
            /// </summary>
            public string Hovered = "";
            public string Picked = "";
            /// <summary>
            /// For pick: whether the row was a money row, its other side (Keep) and raw amount that
            /// must stay unchanged, and its signature before the change.
            /// </summary>
            public bool Money;
            public string Keep = "";
            public long? KeepRaw;
            public string OldSig = "";
            /// <summary>
            /// Label and signature of every row before a pick, used to find the row again if the
            /// table reorders.
            /// </summary>
            public List<(string, string)> PickBefore = new List<(string, string)>();
            public List<string> Log = new List<string>();
            /// <summary>
            /// Set by Finish; a non-null value means the operation is over and another may start.
            /// </summary>
            public Dictionary<string, object> Result;
        }

        /// <summary>
        /// Stays set after finishing, so OpState can report the outcome until the next Start
        /// replaces it.
        /// </summary>
        private static Op _op;

        /// <summary>
        /// One-line table summary for messages; failures return a short text cut at 120 characters
        /// instead of throwing.
        /// </summary>
        internal static string FeedbackTable()
        {
            try
            {
                var tool = Tool();
                if (tool == null)
                    return "not on a contract page";
                var rows = Rows(tool.El);
                return string.Join(" | ", rows.Select(r =>
                    $"{r.Label}: {r.Kind} '{r.Value}' lock[{string.Join(",", r.LockColours)}] " +
                    $"del {(r.DeleteIcon != null ? "yes" : "no")}/{(r.DeleteEnabled ? "usable" : "greyed")}"));
            }
            catch (Exception e) { var m = e.Message ?? ""; return "read failed: " + (m.Length > 120 ? m.Substring(0, 120) + "…" : m); }
        }

        /// <summary>
        /// Exact label matches are preferred, and substring matches are used only when there are
        /// none; nth is zero-based among the hits. Throws when the panel is not shown or there are
        /// too few hits.
        /// </summary>
        private static Row Find(string label, int nth)
        {
            var rows = Rows((Tool() ?? throw new InvalidOperationException("negotiation tool not shown")).El);
            var hits = rows.Where(r => r.Label == label).ToList();
            if (hits.Count == 0)
                hits = rows.Where(r => r.Label.Contains(label)).ToList();
            if (hits.Count <= nth)
                throw new InvalidOperationException($"no row '{label}' #{nth} (have {hits.Count})");
            return hits[nth];
        }

        /// <summary>
        /// Writes straight into the LongField between Focus and Blur; rows without a numeric field
        /// get a message rather than an exception.
        /// </summary>
        public static string Set(string label, int nth, long value)
        {
            var row = Find(label, nth);
            if (row.Field == null)
                return "row '" + row.Label + "' has no numeric field";
            string before = row.Value;
            row.Field.Focus();
            row.Field.value = value;
            row.Field.Blur();
            RowValue.Invalidate();
            return $"set '{row.Label}' {before} -> {value}";
        }

        /// <summary>
        /// Opens the combobox by invoking its selection field and queues the value; Tick writes it
        /// through Set three frames later and stores the outcome in LastTypeResult.
        /// </summary>
        public static string Type(string label, int nth, long value)
        {
            var row = Find(label, nth);
            if (row.Field == null || row.Combo == null)
                return LastTypeResult = "error: row '" + row.Label + "' has no numeric field";
            Button selection = null;
            foreach (var d in Descendants(row.Combo, 200))
            {
                if (UiTracker.Classes(d).Contains("si-combobox__selection-field"))
                {
                    var button = d.TryCast<Button>();
                    if (button != null)
                    {
                        selection = button;
                        break;
                    }
                }
            }
            if (selection == null)
                return LastTypeResult = "error: combobox has no selection field";
            selection.clickable?.Invoke(null);
            _pending = new Pending { Label = label, Nth = nth, Value = value, Frame = Time.frameCount };
            LastTypeResult = "";
            return $"typing {value} into '{row.Label}'";
        }

        /// <summary>
        /// Order per call: gate, promise hook, promises watch, one operation step, then the queued
        /// value. Pending is cleared before Set runs, so a failing write is reported once and not
        /// retried.
        /// </summary>
        public static void Tick()
        {
            CheckWhitelist();
            PromiseHook.MainTick();
            WatchPromisesTimed();
            AdvanceOp();
            var pending = _pending;
            if (pending == null || Time.frameCount < pending.Frame + 3)
                return;
            _pending = null;
            try
            {
                LastTypeResult = Set(pending.Label, pending.Nth, pending.Value);
            }
            catch (Exception e)
            {
                LastTypeResult = "error: " + e.Message;
            }
        }

        /// <summary>
        /// Null before any operation; the stored result once finished; otherwise a running state
        /// with kind and step.
        /// </summary>
        public static Dictionary<string, object> OpState()
        {
            if (_op == null)
                return null;
            return _op.Result ?? new Dictionary<string, object>
            {
                ["state"] = "running",
                ["kind"] = _op.Kind,
                ["step"] = _op.Step,
            };
        }

        /// <summary>
        /// Rows equal in label, target and value share a signature, which is why NewRows compares
        /// counts rather than sets.
        /// </summary>
        private static string Sig(Row r)
        {
            return r.Label + "|" + r.Target + "|" + r.Value;
        }

        /// <summary>
        /// Multiset difference: each earlier signature cancels one current row. Example: before A,
        /// A, B and now A, B, A, C gives only C; rows keep their table order.
        /// </summary>
        private static List<Row> NewRows(List<string> before, List<Row> now)
        {
            var left = before.GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count());
            var added = new List<Row>();
            foreach (var row in now)
            {
                string sig = Sig(row);
                if (left.TryGetValue(sig, out int n) && n > 0)
                    left[sig] = n - 1;
                else
                    added.Add(row);
            }
            return added;
        }

        /// <summary>
        /// Returns null when no operation exists or the last one has finished, otherwise a busy
        /// text that the Start methods pass back.
        /// </summary>
        private static string Busy()
        {
            if (_op == null || _op.Result != null)
                return null;
            return "busy: " + _op.Kind;
        }

        /// <summary>
        /// The path is split on '&gt;' with pieces trimmed and empty ones dropped, so "X &gt; &gt;
        /// Y" gives two steps. A busy state is returned as text, while a missing panel or empty
        /// path throws. Due is now, so the next tick acts at once.
        /// </summary>
        public static string StartAdd(string menu, string path, string expect = "")
        {
            string busy = Busy();
            if (busy != null)
                return busy;
            var tool = Tool();
            if (tool == null)
                throw new InvalidOperationException("negotiation tool not shown");
            string[] steps = path.Split('>').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            if (steps.Length == 0)
                throw new ArgumentException("empty path");
            _op = new Op { Kind = "add", Menu = menu, Path = steps, Due = Time.realtimeSinceStartup, Expect = (expect ?? "").Trim() };
            foreach (var row in Rows(tool.El))
                _op.Before.Add(Sig(row));
            return "adding " + menu + " > " + string.Join(" > ", steps);
        }

        /// <summary>
        /// Find runs only to throw now if the row is missing; the row is looked up again on every
        /// tick.
        /// </summary>
        public static string StartPick(string label, int nth, string option)
        {
            string busy = Busy();
            if (busy != null)
                return busy;
            Find(label, nth);
            _op = new Op { Kind = "pick", Label = label, Nth = nth, Option = option.Trim(), Due = Time.realtimeSinceStartup };
            return $"choosing '{option}' in '{label}' #{nth}";
        }

        /// <summary>
        /// Records all row signatures before removal, so the check can tell which row went.
        /// </summary>
        public static string StartRemove(string label, int nth)
        {
            string busy = Busy();
            if (busy != null)
                return busy;
            var tool = Tool();
            if (tool == null)
                throw new InvalidOperationException("negotiation tool not shown");
            Find(label, nth);
            _op = new Op { Kind = "remove", Label = label, Nth = nth, Due = Time.realtimeSinceStartup };
            foreach (var row in Rows(tool.El))
                _op.Before.Add(Sig(row));
            return $"removing '{label}' #{nth}";
        }

        /// <summary>
        /// Keys in extra overwrite the base keys of the result.
        /// </summary>
        private static void Finish(bool ok, string text, Dictionary<string, object> extra = null)
        {
            var result = new Dictionary<string, object>
            {
                ["state"] = ok ? "done" : "failed",
                ["kind"] = _op.Kind,
                ["text"] = text,
                ["log"] = _op.Log,
            };
            if (extra != null)
            {
                foreach (var kv in extra)
                    result[kv.Key] = kv.Value;
            }
            _op.Result = result;
            RowValue.Invalidate();
            Plugin.L.LogInfo($"Nego {_op.Kind}: {(ok ? "ok" : "failed")} — {text}");
        }

        private static Dictionary<string, object> RowInfo(Row r)
        {
            return new Dictionary<string, object>
            {
                ["i"] = r.Index,
                ["label"] = r.Label,
                ["value"] = r.Value,
                ["raw"] = r.Raw,
                ["kind"] = r.Kind,
                ["target"] = r.Target,
            };
        }

        /// <summary>
        /// Simulates a click at the centre of the element's world box on its panel's root; returns
        /// what InputSim reports, which is added to the op log.
        /// </summary>
        internal static string ClickCenter(VisualElement el)
        {
            var tree = el.panel.visualTree;
            var r = el.worldBound;
            return InputSim.Click(tree, r.x + r.width / 2f, r.y + r.height / 2f);
        }

        internal static string HoverCenter(VisualElement el)
        {
            var r = el.worldBound;
            return InputSim.Move(el.panel.visualTree, r.x + r.width / 2f, r.y + r.height / 2f);
        }

        /// <summary>
        /// Scrolls only the nearest ScrollView ancestor; an element outside any scroll view is left
        /// as is.
        /// </summary>
        internal static void ScrollIntoView(VisualElement el)
        {
            for (var p = el.parent; p != null; p = p.parent)
            {
                var scroll = p.TryCast<ScrollView>();
                if (scroll != null)
                {
                    scroll.ScrollTo(el);
                    return;
                }
            }
        }

        /// <summary>
        /// Breadth-first search from the panel root, down to depth 6, for the element named
        /// FloatingElement; returns null if it is not within that depth.
        /// </summary>
        internal static VisualElement FloatingRoot(VisualElement any)
        {
            var queue = new Queue<(VisualElement, int)>();
            queue.Enqueue((any.panel.visualTree, 0));
            while (queue.Count > 0)
            {
                var (el, depth) = queue.Dequeue();
                if (el.name == "FloatingElement")
                    return el;
                if (depth < 6)
                {
                    for (int i = 0; i < el.hierarchy.childCount; i++)
                        queue.Enqueue((el.hierarchy.ElementAt(i), depth + 1));
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the entries of the open dropdown from the floating layer: each visible content
        /// container gives its first visible text named "text", and is disabled when the container
        /// has unity-disabled. If none are found, every visible text in the layer is taken as an
        /// enabled entry.
        /// </summary>
        internal static List<(string, VisualElement, bool)> MenuItems(VisualElement any)
        {
            var items = new List<(string, VisualElement, bool)>();
            var floating = FloatingRoot(any);
            if (floating == null)
                return items;
            foreach (var d in Descendants(floating, 8000))
            {
                if (Visible(d) && UiTracker.Classes(d).Contains("sub-dropdown-content-container"))
                {
                    VisualElement textEl = null;
                    foreach (var t in Descendants(d, 200))
                    {
                        if (t.name == "text" && UiTracker.TypeName(t) == "SIText" && Visible(t))
                        {
                            textEl = t;
                            break;
                        }
                    }
                    string text = textEl == null ? "" : ConvoUi.Clean(textEl.TryCast<TextElement>()?.text);
                    if (text.Length > 0)
                        items.Add((text, textEl, d.ClassListContains("unity-disabled")));
                }
            }
            if (items.Count == 0)
            {
                foreach (var d in Descendants(floating, 8000))
                {
                    if (UiTracker.TypeName(d) == "SIText" && Visible(d))
                    {
                        string text = ConvoUi.Clean(d.TryCast<TextElement>()?.text);
                        if (text.Length > 0)
                            items.Add((text, d, false));
                    }
                }
            }
            // Sorted by left edge, so entries of deeper submenus come after their parent level;
            // entries at the same x keep document order.
            return items.OrderBy(x => x.Item2.worldBound.x).ToList();
        }

        /// <summary>
        /// True when el is the element of one of the listed entries, compared by native pointer.
        /// </summary>
        internal static bool IsOpenEntry(List<(string, VisualElement, bool)> items, VisualElement el)
        {
            return el != null && items.Any(x => x.Item2 != null && x.Item2.Pointer == el.Pointer);
        }

        /// <summary>
        /// Finds an exact text match and the rule for the caption, then lets MenuButtons.Choose
        /// decide, with the rule-based search passed in to run later.
        /// </summary>
        private static VisualElement MenuButton(VisualElement tool, string text)
        {
            var texts = Descendants(tool, 40000).Where(d => UiTracker.TypeName(d) == "SIText" && Visible(d)).ToList();
            var exact = texts.FirstOrDefault(d => ConvoUi.Clean(d.TryCast<TextElement>()?.text) == text);
            var rule = MenuButtonCore.ContractRule(text);
            return MenuButtons.Choose("nego", text, exact, rule, () => MenuButtons.Find(texts, rule));
        }

        /// <summary>
        /// Does nothing until Due has passed. A closed panel fails the operation, and any exception
        /// in a step ends it as failed with the message.
        /// </summary>
        private static void AdvanceOp()
        {
            var op = _op;
            if (op == null || op.Result != null || Time.realtimeSinceStartup < op.Due)
                return;
            try
            {
                var tool = Tool();
                if (tool == null)
                {
                    Finish(false, "negotiation tool closed");
                    return;
                }
                if (op.Kind == "add")
                    AdvanceAdd(op, tool.El);
                else if (op.Kind == "pick")
                    AdvancePick(op);
                else if (op.Kind == "remove")
                    AdvanceRemove(op, tool.El);
            }
            catch (Exception e)
            {
                Finish(false, "error: " + e.Message);
            }
        }

        /// <summary>
        /// Clicks the opener again only while a menu is open; errors are ignored, since this runs
        /// just before a failure is reported.
        /// </summary>
        private static void CloseMenu(Op op)
        {
            try
            {
                if (op.Clicked != null && MenuItems(op.Clicked).Count > 0)
                    ClickCenter(op.Clicked);
            }
            catch { }
        }

        /// <summary>
        /// Phase 0 clicks the menu button. Phase 1 moves one path level per tick: find the entry,
        /// check its content if asked, refuse it if greyed, hover, then click. Phase 2 waits for
        /// the new row.
        /// </summary>
        private static void AdvanceAdd(Op op, VisualElement tool)
        {
            if (op.Phase == 0)
            {
                var button = MenuButton(tool, op.Menu);
                if (button == null)
                {
                    Finish(false, "no '" + op.Menu + "' button on the table");
                    return;
                }
                op.Clicked = button;
                ClickCenter(button);
                op.Phase = 1;
                op.Due = Time.realtimeSinceStartup + 0.8f;
                return;
            }
            if (op.Phase == 1)
            {
                var items = MenuItems(tool);
                string want = op.Path[op.Step];
                var (entry, indexError) = MenuIndex.Entry(items, want);
                if (entry.Item2 == null)
                {
                    // At the third missed look on a deeper level, the previous level's entry is
                    // clicked again, found by text or by the remembered element as ClickAgain
                    // decides, to reopen a submenu that closed. If neither is possible, the
                    // operation fails naming that level.
                    if (op.Step > 0 && op.Tries == 2)
                    {
                        string prev = op.Path[op.Step - 1];
                        switch (MenuIndexCore.ClickAgain(prev, IsOpenEntry(items, op.StepEl)))
                        {
                            case MenuIndexCore.Again.ByText:
                                var again = MenuIndex.Entry(items, prev).Item1;
                                if (again.Item2 != null)
                                    op.Log.Add("click again: " + ClickCenter(again.Item2));
                                break;
                            case MenuIndexCore.Again.Remembered:
                                op.Log.Add("click again: " + ClickCenter(op.StepEl));
                                break;
                            default:
                                CloseMenu(op);
                                Finish(false, "'" + prev + "': the entry clicked at that level is gone (not looked for again by position)",
                                    new Dictionary<string, object> { ["level"] = op.Step - 1 });
                                return;
                        }
                    }
                    // Up to six looks 0.6 s apart before giving up; an index error from MenuIndex
                    // takes priority over "not in the menu".
                    if (++op.Tries < 6)
                    {
                        op.Due = Time.realtimeSinceStartup + 0.6f;
                        return;
                    }
                    var offered = items.Select(x => x.Item1).Distinct().ToList();
                    CloseMenu(op);
                    if (indexError != null)
                    {
                        Finish(false, "'" + want + "': " + indexError,
                            new Dictionary<string, object> { ["level"] = op.Step, ["index"] = true, ["options"] = offered });
                        return;
                    }
                    Finish(false, "'" + want + "' is not in the menu",
                        new Dictionary<string, object> { ["level"] = op.Step, ["options"] = offered });
                    return;
                }
                string shown = MenuIndex.Shown(want, entry.Item1);
                // The content check is polled every 0.2 s; from the sixth poll on, the last
                // argument is true, and CheckType is asked for a final answer. The key is made per
                // operation.
                if (!op.TypeOk && MenuIndexCore.Checks(want, op.Expect))
                {
                    string key = "nego:" + op.GetHashCode();
                    var (ready, ok, holds) = MenuIndex.CheckType(entry.Item2, op.Expect, key, ++op.TypeTries >= 6);
                    if (!ready)
                    {
                        op.Due = Time.realtimeSinceStartup + 0.2f;
                        return;
                    }
                    if (!ok)
                    {
                        CloseMenu(op);
                        Finish(false, $"'{shown}': the entry holds {MenuIndexCore.Canon(holds) ?? "nothing readable"}, not {op.Expect}: the menu does not line up with the game's list",
                            new Dictionary<string, object> { ["level"] = op.Step, ["index"] = true });
                        return;
                    }
                    op.TypeOk = true;
                }
                if (entry.Item3)
                {
                    CloseMenu(op);
                    Finish(false, "'" + shown + "' is greyed out (already on the table, or not allowed)",
                        new Dictionary<string, object> { ["level"] = op.Step, ["disabled"] = true });
                    return;
                }
                // Hovering comes first and the click follows on the next due tick, 0.4 s later;
                // the same text at two levels in a row gets no second hover, since Hovered already
                // equals it.
                if (op.Hovered != want)
                {
                    op.Hovered = want;
                    op.Log.Add("hover '" + shown + "': " + HoverCenter(entry.Item2));
                    op.Due = Time.realtimeSinceStartup + 0.4f;
                    return;
                }
                op.Log.Add("click '" + shown + "': " + ClickCenter(entry.Item2));
                op.StepEl = entry.Item2;
                op.Step++;
                op.Tries = 0;
                op.Due = Time.realtimeSinceStartup + 0.8f;
                // After the last path click, the next ticks move on to checking the table.
                if (op.Step >= op.Path.Length)
                    op.Phase = 2;
                return;
            }
            // Waits up to four looks 0.8 s apart for a row that was not there before, then fails
            // listing whatever menu entries are still open.
            var rows = Rows(tool);
            var added = NewRows(op.Before, rows);
            if (added.Count == 0)
            {
                if (++op.Tries < 4)
                {
                    op.Due = Time.realtimeSinceStartup + 0.8f;
                    return;
                }
                var left = MenuItems(tool).Select(x => x.Item1).Distinct().ToList();
                CloseMenu(op);
                Finish(false, "no row was added",
                    new Dictionary<string, object> { ["level"] = op.Step, ["options"] = left });
                return;
            }
            // nth counts the new row among rows with the same label, so Find(label, nth) reaches
            // it again.
            int nth = rows.Where(r => r.Label == added[0].Label).ToList().FindIndex(r => r.Index == added[0].Index);
            var info = RowInfo(added[0]);
            info["nth"] = nth;
            Finish(true, $"added '{added[0].Label}' {added[0].Target} {added[0].Value}".Trim(),
                new Dictionary<string, object> { ["row"] = info, ["count"] = added.Count });
        }

        /// <summary>
        /// The row is found again by label and nth on every tick, so a row that disappears fails
        /// the operation through the exception. Phase 0 takes snapshots, phase 1 opens the
        /// dropdown, phase 2 clicks the entry, and the last phase checks the result.
        /// </summary>
        private static void AdvancePick(Op op)
        {
            var row = Find(op.Label, op.Nth);
            if (op.Phase == 0)
            {
                if (row.ChoiceDrop == null)
                {
                    Finish(false, "row '" + row.Label + "' has no dropdown");
                    return;
                }
                ScrollIntoView(row.El);
                var tool = Tool();
                if (tool != null)
                {
                    foreach (var r in Rows(tool.El))
                        op.PickBefore.Add((r.Label, Sig(r)));
                }
                // Snapshots the side of the row that must not change, plus all row signatures,
                // before anything is clicked.
                op.Keep = PickKept(row);
                op.KeepRaw = row.Raw;
                op.OldSig = Sig(row);
                op.Money = row.Kind == "money";
                op.Phase = 1;
                op.Due = Time.realtimeSinceStartup + 0.2f;
                return;
            }
            if (op.Phase == 1)
            {
                op.Clicked = row.ChoiceDrop;
                ClickCenter(row.ChoiceDrop);
                op.Phase = 2;
                op.Due = Time.realtimeSinceStartup + 0.8f;
                return;
            }
            if (op.Phase == 2)
            {
                var items = MenuItems(row.El);
                // A prefix match on the option text is tried only when MenuIndex found nothing and
                // reported no index error.
                var (entry, indexError) = MenuIndex.Entry(items, op.Option);
                if (entry.Item2 == null && indexError == null)
                    entry = items.FirstOrDefault(x => OptionStarts(x.Item1, op.Option));
                if (entry.Item2 == null)
                {
                    if (++op.Tries < 6)
                    {
                        op.Due = Time.realtimeSinceStartup + 0.4f;
                        return;
                    }
                    var offered = items.Select(x => x.Item1).Distinct().ToList();
                    CloseMenu(op);
                    if (indexError != null)
                    {
                        Finish(false, "'" + op.Option + "': " + indexError,
                            new Dictionary<string, object> { ["index"] = true, ["options"] = offered });
                        return;
                    }
                    Finish(false, "'" + op.Option + "' is not offered",
                        new Dictionary<string, object> { ["options"] = offered });
                    return;
                }
                op.Picked = entry.Item1;
                op.Log.Add("click '" + MenuIndex.Shown(op.Option, entry.Item1) + "': " + ClickCenter(entry.Item2));
                op.Phase = 3;
                op.Due = Time.realtimeSinceStartup + 0.8f;
                return;
            }
            // When the option parses as an index, the text of the entry actually clicked is what
            // the row must show.
            string want = MenuIndexCore.TryParse(op.Option, out int _, out int _) ? op.Picked : op.Option;
            bool Shows(Row r)
            {
                string s = PickShown(r);
                return s == want || OptionStarts(s, want);
            }
            bool moved = false;
            // If the row at label and nth no longer shows the choice, the table may have
            // reordered, so PickAgainCore looks for the row whose other side and, for money rows,
            // raw amount stayed the same.
            if (!Shows(row))
            {
                var panel = Tool();
                var now = panel != null ? Rows(panel.El) : new List<Row>();
                int at = PickAgainCore.Moved(op.Money, op.OldSig, row.Label, op.PickBefore,
                    now.Select(r => new PickAgainCore.R
                    {
                        Label = r.Label,
                        Sig = Sig(r),
                        Shows = Shows(r),
                        Kept = PickKept(r) == op.Keep && (!op.Money || r.Raw == op.KeepRaw),
                    }).ToList());
                if (at >= 0)
                {
                    op.Log.Add($"the row moved: #{row.Index} -> #{now[at].Index}");
                    row = now[at];
                    moved = true;
                }
            }
            string shown = PickShown(row);
            var extra = new Dictionary<string, object> { ["row"] = RowInfo(row) };
            if (moved)
                extra["moved"] = true;
            // Succeeds only if the final row shows the wanted text or starts with it.
            Finish(Shows(row), "'" + row.Label + "' now shows " + shown, extra);
        }

        /// <summary>
        /// For money rows the dropdown holds the choice and the amount must stay; for choice rows
        /// it is the other way round, as PickKept returns.
        /// </summary>
        private static string PickShown(Row r)
        {
            return r.Kind == "money" ? r.Target : r.Value;
        }

        private static string PickKept(Row r)
        {
            return r.Kind == "money" ? r.Value : r.Target;
        }

        /// <summary>
        /// Phase 0 finds the icon and checks that it sits inside the row: its centre lies within
        /// the row's height, and its left edge lies between the row's left edge and 8 px past its
        /// right edge. Phase 1 clicks it after 0.2 s for scrolling. The last phase checks the
        /// table.
        /// </summary>
        private static void AdvanceRemove(Op op, VisualElement tool)
        {
            if (op.Phase == 0)
            {
                var row = Find(op.Label, op.Nth);
                if (row.DeleteIcon == null)
                {
                    Finish(false, "row '" + row.Label + "' has no delete icon (fixed term)");
                    return;
                }
                Rect icon = row.DeleteIcon.worldBound;
                Rect box = row.El.worldBound;
                float mid = icon.y + icon.height / 2f;
                if (mid < box.y || mid > box.yMax || icon.x < box.x || icon.x > box.xMax + 8f)
                {
                    Finish(false, "the delete icon found for '" + row.Label + "' is not in its row");
                    return;
                }
                op.Target = Sig(row);
                ScrollIntoView(row.El);
                op.Clicked = row.DeleteIcon;
                op.Phase = 1;
                op.Due = Time.realtimeSinceStartup + 0.2f;
                return;
            }
            if (op.Phase == 1)
            {
                ClickCenter(op.Clicked);
                op.Phase = 2;
                op.Due = Time.realtimeSinceStartup + 0.8f;
                return;
            }
            var after = Rows(tool).Select(Sig).ToList();
            // Removal is exact only when the rows left equal the earlier ones minus one copy of
            // the target signature, compared as sorted lists.
            bool gone = after.Count == op.Before.Count - 1;
            var expected = new List<string>(op.Before);
            expected.Remove(op.Target);
            bool exact = gone && expected.Count == after.Count
                         && expected.OrderBy(x => x, StringComparer.Ordinal)
                             .SequenceEqual(after.OrderBy(x => x, StringComparer.Ordinal));
            // Waits up to four looks 0.8 s apart; a single row gone but the wrong one fails with
            // both lists attached.
            if (!exact && ++op.Tries < 4)
            {
                op.Due = Time.realtimeSinceStartup + 0.8f;
                return;
            }
            if (gone && !exact)
            {
                Finish(false, "a row other than '" + op.Label + "' went",
                    new Dictionary<string, object> { ["before"] = op.Before, ["after"] = after });
                return;
            }
            Finish(gone, gone ? "removed '" + op.Label + "'" : "'" + op.Label + "' is still there");
        }

        /// <summary>
        /// Invokes the stepper's click handler |delta| times in a row; delta -3 gives three presses
        /// of minus and "stepped 'X' -3".
        /// </summary>
        public static string Step(string label, int nth, int delta)
        {
            var row = Find(label, nth);
            var button = delta > 0 ? row.Plus : row.Minus;
            if (button == null)
                return $"row '{row.Label}' has no {(delta > 0 ? "+" : "-")} button";
            for (int i = 0; i < Math.Abs(delta); i++)
                button.clickable?.Invoke(null);
            RowValue.Invalidate();
            return $"stepped '{row.Label}' {delta:+0;-0}";
        }
        #endregion

        #region Gate
        /// <summary>
        /// The registration and row node that the cached end date belongs to; a change of either
        /// drops the cache.
        /// </summary>
        private static ContractHook.Allow _clFor;
        private static ulong _clNode;
        /// <summary>
        /// Last non-blank end date read; kept across failed reads for the same registration and
        /// node.
        /// </summary>
        private static string _clEnd;
        /// <summary>
        /// Realtime before which NoteExpiry does not retry the chat notice; it is spaced 1 s apart.
        /// </summary>
        private static float _nextExpiryTry;

        /// <summary>
        /// Runs on every 15th frame and publishes to ContractHook whether the panel is open and
        /// whether the table matches the current registration, with a reason code. With no
        /// registration the match is cleared; with the panel gone only the reason changes.
        /// </summary>
        private static void CheckWhitelist()
        {
            if (Time.frameCount % 15 != 0)
                return;
            var allow = ContractHook.CurrentAllow;
            UiTracker.SiPanel tool = null;
            try { tool = Tool(); } catch { }
            ContractHook.ToolOpen = tool != null;
            if (tool == null || allow == null)
            {
                if (allow == null)
                {
                    ContractHook.TableMatches = false;
                    ContractHook.TableWhy = "";
                    return;
                }
                ContractHook.TableWhy = "toolgone";
                return;
            }
            try
            {
                var rows = Rows(tool.El);
                bool match;
                string why = "";
                // A registration with a table signature must match it exactly; otherwise each
                // registered key needs a row whose Keyed key and raw value both equal it.
                if (allow.TableSig.Length > 0)
                {
                    match = ContractSig(rows) == allow.TableSig;
                }
                else
                {
                    var keyed = Keyed(rows);
                    match = allow.Terms.All(kv => keyed.Any(x => x.Item2 == kv.Key && x.Item1.Raw == kv.Value));
                }
                if (!match)
                    why = allow.TableSig.Length > 0 ? "sig" : "terms";
                // Only a false answer from RowValue overrides a match; the first failing reason is
                // kept.
                if (RowValue.Agrees(allow.Terms, Keyed(rows)) == false && match)
                {
                    match = false;
                    why = "rowvalue";
                }
                if (allow.Years > 0)
                {
                    // The text check runs first; if it passes and the dates then fail, the reason
                    // reads "lengthdates".
                    bool lenOk = ContractLengthText.Matches(rows.Select(r => (r.Label, r.Value, r.Kind, r.DeleteIcon != null)), allow.Years);
                    string lenWhy = lenOk ? "lengthdates" : "length";
                    lenOk &= LengthByDates(allow, rows, lenOk);
                    if (!lenOk && match)
                        why = lenWhy;
                    match &= lenOk;
                }
                // A registration with no terms and no years never matches, and is reported as
                // "empty" unless another reason was set.
                ContractHook.TableMatches = match && (allow.Terms.Count > 0 || allow.Years > 0);
                ContractHook.TableWhy = ContractHook.TableMatches ? "" : why.Length > 0 ? why : "empty";
            }
            catch
            {
                ContractHook.TableMatches = false;
                ContractHook.TableWhy = "error";
            }
            // Runs on every pass that had both a panel and a registration, whether the match held
            // or not.
            NoteExpiry(allow);
        }

        /// <summary>
        /// Returns false only when verified dates give a year count different from the
        /// registration; a switched-off gate, a missing node, data not yet read, unverifiable dates
        /// or an error all return true.
        /// </summary>
        private static bool LengthByDates(ContractHook.Allow a, List<Row> rows, bool lenOk)
        {
            if (!DataGate.On("contractlen"))
                return true;
            try
            {
                ulong node = NegoStage.NodeFromRows(rows);
                if (node == 0)
                    return true;
                string key = $"{a.GetHashCode()}:{node}:{GameData.Generation}";
                // The key for the end date changes every 30 frames, so it is read again as it
                // changes; start and option list are read once per registration, node and data
                // generation.
                var (endOk, end) = OneShot.Get("contractlen.end", node, "EndDate.PropertyValue", $"{key}:{Time.frameCount / 30}", 0);
                var (startOk, start) = OneShot.Get("contractlen.start", node, "StartDate.PropertyValue", key, 2);
                var (listOk, list) = OneShot.Get("contractlen.list", node, "EndDateComponentInfo.PossibleValues", key, 2);
                if (_clFor != a || _clNode != node)
                {
                    _clFor = a;
                    _clNode = node;
                    _clEnd = null;
                }
                if (endOk && !string.IsNullOrWhiteSpace(end))
                    _clEnd = end.Trim();
                if (!startOk || !listOk || _clEnd == null)
                    return true;
                int years = ContractLengthData.Checked(start, _clEnd, list);
                if (years < 0)
                {
                    DataGate.Set("contractlen", DataGate.St.Unverified, "dates not verified (end " + _clEnd + ")", GameData.Generation);
                    return true;
                }
                DataGate.Set("contractlen", DataGate.St.Ok, "", GameData.Generation);
                // Records whether the date result and the text result agreed, for the gate's
                // watch.
                DataGate.Watch("contractlen", years == a.Years ? "ok" : "notok", lenOk ? "ok" : "notok", $"registered {a.Years}, dates {years}");
                return years == a.Years;
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning("LengthByDates: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Once an unused registration has expired, counts it in the metrics once. For the first
        /// 900 s after expiry, trying at most once per second, it posts one chat notice, but only
        /// while the chat is about the registration's person. Errors are ignored.
        /// </summary>
        private static void NoteExpiry(ContractHook.Allow a)
        {
            try
            {
                // && binds tighter than ||, so this returns early once both the count and the
                // notice are done, after any use, or before expiry.
                if (a == null || a.ExpiredNoted && a.ExpirySaid || a.Used > 0 || ContractHook.ExpiredFor(a) < 0d)
                    return;
                if (!a.ExpiredNoted)
                {
                    a.ExpiredNoted = true;
                    Metrics.Count("deal_post.expired", 1L);
                }
                if (a.ExpirySaid)
                    return;
                if (ContractHook.ExpiredFor(a) > 900d)
                    return;
                if (Time.realtimeSinceStartup < _nextExpiryTry)
                    return;
                _nextExpiryTry = Time.realtimeSinceStartup + 1f;
                if (ChatPanel.ContextUid == 0 || GameData.UidFromPersonIndex(a.Person) != ChatPanel.ContextUid)
                    return;
                a.ExpirySaid = true;
                // The notice states the registration's lifetime in whole minutes: 1800 seconds
                // gives 30.
                int minutes = (int)Math.Round(a.Seconds / 60d);
                // Lang.T is given one text per language and the message is posted under a system
                // speaker label.
                ChatPanel.Say("系统", Lang.T(
                    $"（谈妥的这份合同登记已经过了 {minutes} 分钟，失效了：现在提交，游戏按它自己的规则判断，经纪人可能不接受。要继续用的话，请点「发合同」让经纪人整份确认一次，会重新登记。）",
                    $"(The registration of the contract you agreed ran out after {minutes} minutes: if you submit it now the game judges it by its own rules and the agent may not accept. To keep going, press \"Send contract\" so the agent confirms the whole table once; that registers it again.)",
                    $"(합의한 계약의 등록이 {minutes}분이 지나 만료되었습니다. 지금 제출하면 게임이 자체 규칙으로 판단하므로 에이전트가 받아들이지 않을 수 있습니다. 계속하려면 “계약서 보내기”를 눌러 에이전트에게 테이블 전체를 한 번 더 확인받으세요. 확인을 받으면 다시 등록됩니다.)"));
            }
            catch { }
        }
        #endregion

    }
}
