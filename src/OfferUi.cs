/*
 * Reads the transfer-offer form out of the Unity UI Toolkit element tree as rows (label, control,
 * value, section, delete icon) and edits it by clicking, hovering and typing. Route runs each
 * request on the main thread: Type and Step act at once or a few frames later through _pending,
 * while add, list, options, xpick, pick and remove create one timed _op. Tick must be called every
 * frame; it advances that _op phase by phase whenever its Due time has passed, and it writes any
 * pending amount. Every action pins the form by an EditorIdentity, and guard strings built from
 * it, so a reshown, rebound or replaced form makes the action fail instead of editing the wrong
 * offer. The static fields _op, _pending, _dir and _kindMemo hold this shared state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using FM.UI;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

/// The transfer-offer editor: its rows, delete icons and add menus, and the timed operations that drive them.
static partial class OfferUi
{
    /// <summary>
    /// Panel id of the editor; the same string is also the one entry in Ids.
    /// </summary>
    public const string PanelId = "TransferOfferTool";
    /// <summary>
    /// Memo for IsLoanForm: root element pointer, data generation, the form's guard string and the
    /// offer kind found. It is written only for a confirmed kind, and it is reused only while all
    /// three keys still match.
    /// </summary>
    static (IntPtr key, int gen, string kind, string target) _kindMemo;
    /// <summary>
    /// Number of icon-matching failures logged so far by Rows. It is never reset, so at most three
    /// such warnings are written per run.
    /// </summary>
    static int _iconWarns;
    /// <summary>
    /// Row kind given to flag rows found on loan forms; other forms use "flag".
    /// </summary>
    internal const string LoanFlagKind = "loanflag";
    /// <summary>
    /// Direction read for the current editor. HumanIsBuying replaces it when the editor identity
    /// changes, and ForgetDirection clears it.
    /// </summary>
    static DirRead _dir;
    /// <summary>
    /// At most one deferred amount write. A second Type call before Tick consumes it overwrites the
    /// first.
    /// </summary>
    static Pending _pending;
    /// <summary>
    /// The single timed operation. Start calls are refused with a busy text while it exists and has
    /// no Result.
    /// </summary>
    static Op _op;

    /// <summary>
    /// Exact panel ids that IsOfferId accepts besides its substring rule.
    /// </summary>
    static readonly HashSet<string> Ids = new() { "TransferOfferTool" };
    /// <summary>
    /// Id of the panel last reported by State.
    /// </summary>
    internal static string LastId = "";
    /// <summary>
    /// Owner object passed to every BindOneShot call for the direction binding; one instance is
    /// shared by all reads.
    /// </summary>
    static readonly Il2CppSystem.Object DirOwner = new Il2CppSystem.Object();
    /// <summary>
    /// Outcome of the last Type call or its Tick write, reported by State as "lastType". It is
    /// empty from the moment a write is scheduled until Tick replaces it.
    /// </summary>
    internal static string LastTypeResult = "";

    /// <summary>
    /// Null is rejected. "TransferOfferTool" passes, and so does any id containing "TransferOffer"
    /// unless it also contains "Offers" or "News"; for example "TransferOffersList" fails.
    /// </summary>
    static bool IsOfferId(string id) => id != null && (Ids.Contains(id)
                                                       || (id.Contains("TransferOffer") && !id.Contains("Offers") && !id.Contains("News")));

    /// <summary>
    /// Picks, among the tracked panels, the offer panel that is attached, shown and wider than 100
    /// px, preferring the latest LastT. An exception while reading a panel only drops that panel,
    /// and the method returns null when no panel qualifies.
    /// </summary>
    public static UiTracker.SiPanel Tool() =>
        UiTracker.SiPanels.Values
            .Where(r => IsOfferId(r.Id))
            .Where(r => { try { return r.El.panel != null && UiTracker.Shown(r.El) && r.El.worldBound.width > 100f; } catch { return false; } })
            .OrderByDescending(r => r.LastT)
            .FirstOrDefault();

    static string TypeName(VisualElement e) => UiTracker.TypeName(e);
    static bool Visible(VisualElement e) => NegoUi.Visible(e);

    /// <summary>
    /// True when any visible text under root has a transfer section key; any exception counts as
    /// false.
    /// </summary>
    static bool HasTransferHeadings(VisualElement root)
    {
        try
        {
            return NegoUi.Descendants(root, 60000).Any(d => TypeName(d) == "SIText" && Visible(d)
                    && OfferUiText.SectionKey(Txt(d)) != null);
        }
        catch { return false; }
    }

    /// <summary>
    /// Tests only the elements, not the offer data: true when a visible text is a loan heading
    /// keyed "loanclauses" or "loanoptions".
    /// </summary>
    internal static bool IsLoanFormText(VisualElement root)
    {
        try
        {
            return NegoUi.Descendants(root, 60000).Any(d => TypeName(d) == "SIText" && Visible(d)
                    && OfferUiText.LoanSectionKey(Txt(d)) is "loanclauses" or "loanoptions");
        }
        catch { return false; }
    }

    /// <summary>
    /// The loan test by the offer's own data (TransferOfferType, checked against the form's
    /// elements), kept per form, data generation and editor once confirmed; while the data says
    /// nothing, or its reader is switched off, the loan elements alone answer.
    /// </summary>
    internal static bool IsLoanForm(VisualElement root)
    {
        if (root == null) return false;
        try
        {
            var tool = Tool();
            // The offer data is consulted only when root is the current tool's own element and the
            // "offertype" gate is on. Any other root goes straight to the element test at the end.
            if (tool != null && tool.El.Pointer == root.Pointer && DataGate.On("offertype"))
            {
                string guard = Guard(tool);
                // A memo answers only while the same root, the same data generation and the same
                // guard string are in place; a change in any of them forces a fresh read.
                if (_kindMemo.key == root.Pointer && _kindMemo.gen == GameData.Generation && _kindMemo.target == guard)
                    return _kindMemo.kind == "loan";
                var (kind, confirmed) = OfferData.KindChecked(tool);
                if (kind != null)
                {
                    // An unconfirmed kind still answers this call but is not remembered, so the
                    // next call reads the data again.
                    if (confirmed) _kindMemo = (root.Pointer, GameData.Generation, kind, guard);
                    return kind == "loan";
                }
            }
        }
        catch { }
        // Reached when no data answer exists, when the kind is null, or when anything above
        // throws.
        return OfferData.LoanElements(root);
    }

    /// <summary>
    /// Whether an ancestor of the element, strictly between it and the root, is a combobox or a
    /// dropdown: such texts and controls belong to that control. The element itself does not count.
    /// </summary>
    static bool InsideControl(VisualElement el, VisualElement root)
    {
        // The walk starts at the parent and stops before root, or runs to the top of the tree when
        // root is null.
        for (var v = el?.parent; v != null && (root == null || v.Pointer != root.Pointer); v = v.parent)
            if (TypeName(v) is "FMCombobox" or "SIDropdown") return true;
        return false;
    }

    /// <summary>
    /// False when no offer panel is shown.
    /// </summary>
    static bool OnLoanForm()
    {
        var tool = Tool();
        return tool != null && IsLoanForm(tool.El);
    }

    /// On a loan form the element is first brought into view, and the operation waits a moment before going on.
    static bool Settle(Op op, VisualElement el)
    {
        // Only loan operations settle, and only once per operation. A true result tells the caller
        // to return and come back 0.35 s later; on that later call Settled makes this return
        // false, so the caller goes on.
        if (!op.Loan || op.Settled) return false;
        op.Settled = true;
        Show(el, op.Log);
        op.Due = Time.realtimeSinceStartup + 0.35f;
        return true;
    }

    /// <summary>
    /// Which branch runs depends on whether the current tool is a loan form, not on the operation's
    /// Loan flag. On non-loan forms the element is handed to NegoUi.ScrollIntoView.
    /// </summary>
    static void Show(VisualElement el, List<string> log = null)
    {
        if (!OnLoanForm())
        {
            NegoUi.ScrollIntoView(el);
            return;
        }
        // Walks up to the first enclosing ScrollView whose viewport is at least 100 px high.
        for (var v = el.parent; v != null; v = v.parent)
        {
            var sv = v.TryCast<ScrollView>();
            // Smaller viewports are skipped, so the search keeps climbing towards a larger scroll
            // view.
            if (sv == null || sv.contentViewport.worldBound.height < 100f) continue;
            var vp = sv.contentViewport.worldBound;
            var eb = el.worldBound;
            log?.Add($"show el {UiTracker.Fmt(eb)} viewport {UiTracker.Fmt(vp)} offset {sv.scrollOffset.y:0} high {(sv.verticalScroller != null ? sv.verticalScroller.highValue : -1f):0} content {sv.contentContainer.worldBound.height:0}");
            // No scroll when the element lies wholly inside the viewport with its centre in the
            // upper 60%. Example: viewport y 100 and height 500 with the element centred at 350
            // gives (350-100)/500 = 0.5, so it stays.
            if (vp.height > 1f && eb.y >= vp.y && eb.yMax <= vp.yMax && (eb.center.y - vp.y) / vp.height < 0.6f) return;
            // Scroll range is the larger of the scroller's high value and the content height minus
            // the viewport height. Example: content 1500 and viewport 500 give 1000.
            var range = Math.Max(sv.verticalScroller != null ? sv.verticalScroller.highValue : 0f,
                sv.contentContainer.worldBound.height - vp.height);
            // Nothing to scroll inside this view, so the generic scroll-into-view is used instead.
            if (range <= 1f)
            {
                NegoUi.ScrollIntoView(el);
                return;
            }
            // Distance that moves the element's centre to 40% down the viewport. Example: viewport
            // y 100 and height 500 put the target at 300, so a centre at 800 gives by = 500 and an
            // offset of 200 becomes 700, clamped to 0..range.
            var by = eb.center.y - (vp.y + vp.height * 0.4f);
            sv.scrollOffset = new Vector2(sv.scrollOffset.x, Mathf.Clamp(sv.scrollOffset.y + by, 0f, range));
            log?.Add($"scrolled by {by:0} (range {range:0}) -> offset {sv.scrollOffset.y:0}");
            return;
        }
        // No large enough scroll view encloses the element.
        NegoUi.ScrollIntoView(el);
    }

    /// <summary>
    /// Resets the vertical offset of the scroll view around the first visible loan heading to 0.
    /// Nothing happens when no loan heading is shown or when anything throws.
    /// </summary>
    static void ScrollToTop(VisualElement root)
    {
        try
        {
            var head = NegoUi.Descendants(root, 60000).FirstOrDefault(d => TypeName(d) == "SIText" && Visible(d)
                && OfferUiText.LoanSectionKey(Txt(d)) is "loanclauses" or "loanoptions");
            for (var v = head?.parent; v != null; v = v.parent)
            {
                var sv = v.TryCast<ScrollView>();
                if (sv == null) continue;
                sv.scrollOffset = new Vector2(sv.scrollOffset.x, 0f);
                return;
            }
        }
        catch { }
    }

    /// <summary>
    /// Set of loan section keys currently visible. AdvanceOp records it before an add, and
    /// AdvanceAdd compares against it to spot a section the add created. An exception leaves only
    /// the keys gathered so far.
    /// </summary>
    static HashSet<string> LoanHeads(VisualElement root)
    {
        var heads = new HashSet<string>();
        try
        {
            foreach (var d in NegoUi.Descendants(root, 60000))
            {
                if (TypeName(d) != "SIText" || !Visible(d)) continue;
                var key = OfferUiText.LoanSectionKey(Txt(d));
                if (key != null) heads.Add(key);
            }
        }
        catch { }
        return heads;
    }

    /// <summary>
    /// Non-text elements give a null text to ConvoUi.Clean.
    /// </summary>
    static string Txt(VisualElement e) => ConvoUi.Clean(e.TryCast<TextElement>()?.text);

    static bool Enabled(VisualElement e) => e != null && e.enabledInHierarchy;

    /// <summary>
    /// Money rows need an enabled combobox and a LongField that is not read-only, and choice rows
    /// need an enabled choice dropdown. Flag, loan-flag and text rows are never editable.
    /// </summary>
    static bool Editable(Row row) => row.Kind == "money"
        ? Enabled(row.Combo) && row.Field != null && !row.Field.isReadOnly
        : row.Kind == "choice" && Enabled(row.ChoiceDrop);

    /// <summary>
    /// Case-insensitive here, because Counterable builds the set with OrdinalIgnoreCase.
    /// </summary>
    static bool InActions(HashSet<string> actions, params string[] names) => names.Any(actions.Contains);

    /// An incoming offer the human may answer: they are selling, and both a reject and an accept/negotiate button are live.
    internal static bool Counterable(UiTracker.SiPanel tool)
    {
        // Only a known selling side passes; an unknown direction (null) refuses just as buying
        // does.
        if (HumanIsBuying(tool) != false) return false;
        // Gathers the texts of every enabled, visible button in the form.
        var actions = NegoUi.Descendants(tool.El, 40000)
            .Where(d => d.TryCast<Button>() != null && Enabled(d) && Visible(d))
            .Select(d => NegoUi.TextIn(d, _ => true))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Needs both a reject button and an accept, agree or negotiate button. The lists hold the
        // label variants in Chinese, English and Korean.
        return InActions(actions, "拒绝", "拒绝报价", "Reject", "Reject Offer", "거절", "제의 거절", "제안 거절")
               && InActions(actions, "同意", "接受", "接受报价", "Accept", "Accept Offer", "Accept Bid", "Agree", "协商报价",
                   "Negotiate Offer", "Make Counter Offer", "Make Counteroffer", "수락", "승낙", "제의 수락", "제안 수락", "협상 제의");
    }

    /// <summary>
    /// Also true when el is anc itself, since the walk starts at el.
    /// </summary>
    static bool Inside(VisualElement el, VisualElement anc)
    {
        for (var v = el; v != null; v = v.parent)
            if (v.Pointer == anc.Pointer) return true;
        return false;
    }

    /// <summary>
    /// Each visible text that OfferUiText.HeaderStart accepts is joined with the texts to its right
    /// whose centres lie within its height, taken left to right. The first result with a non-empty
    /// club wins, and ("", "") comes back when none does.
    /// </summary>
    internal static (string club, string player) Header(VisualElement root)
    {
        var texts = NegoUi.Descendants(root, 60000).Where(d => TypeName(d) == "SIText" && Visible(d)).ToList();
        foreach (var d in texts)
        {
            var start = Txt(d);
            if (!OfferUiText.HeaderStart(start)) continue;
            var r = d.worldBound;
            var rest = texts
                .Where(x => x.Pointer != d.Pointer && x.worldBound.x > r.x && Math.Abs(x.worldBound.center.y - r.center.y) < r.height)
                .OrderBy(x => x.worldBound.x)
                .Select(Txt);
            var header = OfferUiText.Header(start, rest);
            if (header.Item1.Length > 0) return header;
        }
        return ("", "");
    }

    /// <summary>
    /// Returns the key of the first "Player" child of the root binding node whose value is a
    /// PersonReference. Gives 0 when there is no such child, no binding subsystem, or an exception,
    /// which is logged.
    /// </summary>
    internal static ulong PlayerNode(ulong rootKey)
    {
        try
        {
            var bindings = GameSubsystems.Get<BindingSubsystem>();
            var key = new Bindings.Key(rootKey);
            var node = bindings == null ? null : bindings.GetNode(ref key);
            for (var n = node?.FirstChild; n != null; n = n.NextSibling)
                if (n.Name == "Player" && n.Value?.TryCast<ReferenceTypedValue>()?.m_value?.TryCast<PersonReference>() != null)
                    return n.Key.m_key;
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"Offer player node: {e.Message}");
        }
        return 0;
    }

    static string SectionKey(string text) => OfferUiText.SectionKey(text);

    /// <summary>
    /// Returns (key, y, x) for each section heading, sorted top to bottom; SectionAt depends on
    /// this order.
    /// </summary>
    static List<(string, float, float)> Headings(List<VisualElement> texts)
    {
        var heads = new List<(string, float, float)>();
        foreach (var t in texts)
        {
            var key = SectionKey(Txt(t));
            if (key != null) heads.Add((key, t.worldBound.y, t.worldBound.x));
        }
        return heads.OrderBy(h => h.Item2).ToList();
    }

    /// <summary>
    /// Takes the last heading whose top is at most 2 px below the rectangle's top, which is the
    /// nearest heading above it. Example: headings "fees" at y 100 and "clauses" at y 300 give
    /// "fees" for y 250 and "clauses" for y 299. Gives "" above all headings.
    /// </summary>
    static string SectionAt(List<(string, float, float)> heads, Rect r)
    {
        var section = "";
        foreach (var h in heads)
            if (h.Item2 <= r.y + 2f) section = h.Item1;
        return section;
    }

    /// <summary>
    /// Texts whose element name contains "date" never label a control, and they are flagged
    /// separately to FlagLabel.
    /// </summary>
    static bool IsDateText(VisualElement t) => (t.name ?? "").IndexOf("date", StringComparison.OrdinalIgnoreCase) >= 0;

    internal static bool IsWholeOfferLabel(string label) => OfferUiText.IsWholeOfferLabel(label);

    /// The form's widgets in order, read off the element tree: each labelled combobox or dropdown is a row,
    /// delete icons are matched to them, and icons left over claim the flag text to their left.
    public static List<Row> Rows(VisualElement root)
    {
        // The descendant list is read once and reused for texts, icons and controls.
        var all = NegoUi.Descendants(root, 60000).ToList();
        var texts = all
            .Where(d => TypeName(d) == "SIText" && Visible(d))
            .ToList();
        var headings = Headings(texts);
        // The loan test here is by visible loan headings only, not the data-based IsLoanForm.
        var loanForm = texts.Any(t => OfferUiText.LoanSectionKey(Txt(t)) is
                                      "loanclauses" or "loanoptions");
        // Delete icons are recognised by element name or by the "remove-from-list" class.
        var found = all.Where(d => (d.name == "ui-concepts-delete_small"
                                    || UiTracker.Classes(d).Contains("remove-from-list"))
                                   && Visible(d)).ToList();
        // When matches nest, only the outermost is kept, so one button never yields two icons.
        var icons = found.Where(d => !found.Any(o => o.Pointer != d.Pointer && Inside(d, o))).ToList();
        var box = root.worldBound;
        // The band's left edge is 30 px left of the leftmost heading; without headings there is no
        // left limit.
        float left = headings.Count > 0 ? headings.Min(h => h.Item3) - 30f : float.MinValue;
        // The right edge sits at 80% of the root's width. Example: root x 0 and width 1000 give
        // 800, so anything starting at x 800 or more is outside. Roots 100 px wide or narrower
        // have no right limit.
        float right = box.width > 100f ? box.x + box.width * 0.8f : float.MaxValue;
        bool InBand(Rect r) => r.x >= left && r.x < right;
        // Texts outside the band are dropped before any label search, so they can label nothing.
        texts = texts.Where(t => InBand(t.worldBound)).ToList();
        // The scroll view holding the headings, looked up from the band texts only.
        var list = ListOf(texts);
        // Controls are comboboxes and dropdowns that are visible, not nested in another control
        // and inside the band. Ones whose whole text is an "Add" word, with an optional leading
        // plus, are left out because they are add buttons.
        var controls = all
            .Where(d => TypeName(d) is "FMCombobox" or "SIDropdown")
            .Where(d => Visible(d) && !InsideControl(d, root) && InBand(d.worldBound)
                        && !Regex.IsMatch(NegoUi.TextIn(d, Visible), @"^\+?\s*(添加|Add|추가)\s*$", RegexOptions.IgnoreCase))
            .ToList();

        // Keyed by label pointer, so every control beside one label merges into a single row.
        var byLabel = new Dictionary<nint, Row>();
        var rows = new List<Row>();
        foreach (var ctl in controls)
        {
            var rb = ctl.worldBound;
            var ry = rb.y + rb.height / 2f;
            // The label to the control's left on the same line; failing that, the nearest label above it in the same column.
            VisualElement label = null;
            // Distance of the best candidate so far. It is still float.MaxValue when the second
            // pass starts, because that pass only runs when the first found nothing.
            var best = float.MaxValue;
            foreach (var t in texts)
            {
                var tb = t.worldBound;
                // A left label must end no more than 2 px past the control's left edge and span
                // the control's vertical middle, within 6 px either way. Texts inside this or any
                // control, and date texts, are skipped.
                if (tb.xMax > rb.x + 2f || ry < tb.y - 6f
                    || ry > tb.yMax + 6f || Inside(t, ctl) || InsideControl(t, root) || IsDateText(t)) continue;
                var d = rb.x - tb.xMax;
                // Gap limit is 700 px, or on loan forms the larger of 700 and half the root width;
                // for example a width of 1800 allows 900.
                if (d < best && d < (loanForm ? Math.Max(700f, box.width * 0.5f) : 700f))
                { best = d; label = t; }
            }
            // Fallback: a text whose bottom is no more than 2 px below the control's top and
            // within 40 px above it, overlapping the control horizontally. Section headings are
            // excluded.
            if (label == null)
                foreach (var t in texts)
                {
                    var tb = t.worldBound;
                    if (tb.yMax > rb.y + 2f || rb.y - tb.yMax > 40f
                        || tb.xMax < rb.x || tb.x > rb.xMax
                        || Inside(t, ctl) || InsideControl(t, root) || SectionKey(Txt(t)) != null)
                        continue;
                    var d = rb.y - tb.yMax;
                    if (d < best)
                    {
                        best = d;
                        label = t;
                    }
                }

            // A control with no label makes no row.
            if (label == null) continue;

            if (!byLabel.TryGetValue(label.Pointer, out var r))
            {
                // The row's section comes from the label's position, not the control's.
                r = new Row { LabelEl = label, Label = Txt(label), Section = SectionAt(headings, label.worldBound) };
                byLabel[label.Pointer] = r;
                rows.Add(r);
            }

            // Only the first combobox under a label is kept, and later ones are ignored.
            if (TypeName(ctl) == "FMCombobox")
                r.Combo ??= ctl;
            else if (r.ChoiceDrop == null)
                r.ChoiceDrop = ctl;
            else
                // Two dropdowns by one label: the leftmost is the row's choice, the other its extra.
                if (ctl.worldBound.x < r.ChoiceDrop.worldBound.x) { r.ExtraDrop = r.ChoiceDrop; r.ChoiceDrop = ctl; }
                else r.ExtraDrop ??= ctl;
        }

        // A list holding no row label is dropped, and with no list OutsideList is false for
        // everything.
        if (list != null && !rows.Any(r => Inside(r.LabelEl, list))) list = null;
        bool OutsideList(VisualElement e) => list != null && !Inside(e, list);

        // Rows outside the group list are whole-offer rows and belong to no group.
        foreach (var r0 in rows.Where(r => OutsideList(r.LabelEl))) r0.Section = "";

        // Builds each row's rectangle, reads its value and sets its kind.
        foreach (var r in rows)
        {
            var cb = r.LabelEl.worldBound;
            // Every row has a combobox or a choice dropdown, since rows are created only from
            // controls.
            var ctl = r.Combo ?? (VisualElement)r.ChoiceDrop;
            // The right edge also covers a choice dropdown placed beside a combobox.
            var xMax = Math.Max(ctl.worldBound.xMax, r.ChoiceDrop?.worldBound.xMax ?? 0f);
            var bb = Rect.MinMaxRect(cb.x, Math.Min(cb.y, ctl.worldBound.y), xMax,
                Math.Max(cb.yMax, ctl.worldBound.yMax));
            r.Rect = UiTracker.Fmt(bb);
            if (r.Combo != null)
            {
                // The first LongField inside the combobox gives Field and the raw number, and the
                // stepper buttons are found by their si-combobox classes.
                foreach (var d in NegoUi.Descendants(r.Combo, 300))
                {
                    var dc = UiTracker.Classes(d);
                    if (r.Field == null && d.TryCast<LongField>() is { } lf)
                    {
                        r.Field = lf;
                        r.Raw = lf.value;
                    }

                    if (dc.Contains("si-combobox__lower-button") && Visible(d))
                        r.Minus = d.TryCast<Button>();
                    if (dc.Contains("si-combobox__raise-button") && Visible(d))
                        r.Plus = d.TryCast<Button>();
                }

                // Matches the shorter class names lower-button and raise-button on the wrapper,
                // which is the combobox's parent or the combobox itself when it has no parent.
                if (r.Minus == null || r.Plus == null)
                    // Only a missing stepper is filled in from the surrounding wrapper.
                    foreach (var d in NegoUi.Descendants(r.Combo.parent ?? r.Combo, 300))
                    {
                        var dc = UiTracker.Classes(d);
                        if (r.Minus == null && dc.Contains("lower-button") && Visible(d))
                            r.Minus = d.TryCast<Button>();
                        if (r.Plus == null && dc.Contains("raise-button") && Visible(d))
                            r.Plus = d.TryCast<Button>();
                    }

                // The preview element's text comes first; when it is empty, all visible text in
                // the combobox is used.
                r.Value = NegoUi.TextIn(r.Combo, d => UiTracker.Classes(d).Contains("si-combobox__preview-element"));
                if (r.Value.Length == 0) r.Value = NegoUi.TextIn(r.Combo, Visible);
                // A combobox row with a dropdown beside it keeps that dropdown's text as Target,
                // and AdvancePick checks Target on such rows.
                if (r.ChoiceDrop != null)
                    r.Target = NegoUi.TextIn(r.ChoiceDrop, Visible);
                // A combobox makes the row a money row; a row with only dropdowns is a choice row.
                r.Kind = "money";
            }
            else
            {
                r.Value = NegoUi.TextIn(r.ChoiceDrop, Visible);
                r.Kind = "choice";
            }
        }

        // Set only when icon matching finished without throwing; the flag pass below runs only
        // then.
        var matched = false;
        // Snapshot of the control rows. Indices from OfferIconMatch refer to this list, and
        // deadline and flag rows added later stay out of it.
        var ctlRows = rows.ToList();
        var boxes = new List<(float, float, float, float, float)>();
        try
        {
            // OfferIconMatch picks which control rows may own an icon, from their labels and from
            // whether they sit outside the list; one box is built per picked row.
            var iconRows = OfferIconMatch.IconRows(ctlRows.Select(r => (r.Label, OutsideList(r.LabelEl))).ToList());
            boxes = iconRows.Select(i => RowBox(ctlRows[i])).ToList();
            var iconBoxes = icons.Select(d => { var b = d.worldBound; return (b.x, b.y, b.width, b.height); }).ToList();
            // Gives, for each box, the index of its icon or a negative value for none, with a
            // reach that depends on the root width.
            var matches = OfferIconMatch.Match(boxes, iconBoxes, OfferIconMatch.Reach(box.width));
            for (int i = 0; i < iconRows.Count; i++)
                ctlRows[iconRows[i]].DeleteIcon = matches[i] < 0 ? null : icons[matches[i]];
            matched = true;
        }
        catch (Exception e)
        {
            // After a failure no row keeps an icon, so a half-done match is never used.
            foreach (var r in rows) r.DeleteIcon = null;
            if (_iconWarns < 3)
            {
                _iconWarns++;
                Plugin.L.LogWarning($"Offer delete icons: {e.Message}");
            }
        }

        // A whole-offer row with a second dropdown carries the offer's deadline there.
        var flagRows = rows.Where(r => r.Combo == null && r.Section.Length == 0 && r.ExtraDrop != null
                                       && IsWholeOfferLabel(r.Label)).ToList();
        // Loan forms, judged by the data-based test, keep the row whole with no deadline split.
        if (flagRows.Count > 0 && IsLoanForm(root)) flagRows.Clear();
        foreach (var r in flagRows)
        {
            // The original row is marked "negotiable", and a separate "Deadline" row shares its
            // label element but points at the second dropdown. Lang.T picks the label text by
            // language.
            r.Setting = "negotiable";
            var bb = r.ExtraDrop.worldBound;
            var lb = r.LabelEl.worldBound;
            rows.Add(new Row
            {
                LabelEl = r.LabelEl, Label = Lang.T("截止日期", "Deadline", "마감일"),
                Section = "", Kind = "choice", ChoiceDrop = r.ExtraDrop,
                Value = NegoUi.TextIn(r.ExtraDrop, Visible), Setting = "deadline",
                Rect = UiTracker.Fmt(Rect.MinMaxRect(bb.x, Math.Min(lb.y, bb.y), bb.xMax,
                    Math.Max(lb.yMax, bb.yMax))),
            });
        }

        // Leftover icons are given flag rows only when icon matching succeeded.
        if (matched)
        {
            // Icons not taken by a control row claim the flag text to their left.
            var rowBoxes = rows.Where(r => r.DeleteIcon != null)
                .Select(r => r.DeleteIcon.worldBound).ToList();
            // A flag label may sit at most 55% of the root width left of its icon; for example 550
            // px on a 1000 px form.
            var maxGap = box.width > 100f ? box.width * 0.55f : float.MaxValue;
            // Loan headings with their positions, top to bottom; the list is empty on other forms.
            var loanTexts = loanForm
                ? texts
                    .Select(t => (key: OfferUiText.LoanSectionKey(Txt(t)), y: t.worldBound.y, x: t.worldBound.x))
                    .Where(h => h.key != null)
                    .OrderBy(h => h.y).ToList()
                : new List<(string key, float y, float x)>();
            // Column limit for loan flags: 30 px left of the leftmost loan heading.
            var flagCols = loanTexts.Count > 0 ? loanTexts.Min(h => h.x) - 30f : float.MinValue;
            // Chooses the control rows whose label positions describe the list's label column,
            // given the top loan heading and the column limit.
            var listRows = OfferIconMatch.ListRows(
                ctlRows.Select(r => (r.LabelEl.worldBound.x, r.LabelEl.worldBound.y, r.Label, r.Section, OutsideList(r.LabelEl))).ToList(),
                loanForm, loanTexts.Count > 0 ? loanTexts[0].y : float.MaxValue, flagCols);
            var heads = loanForm ? loanTexts : headings;
            // Label column estimated from those rows' label x values, the leftmost heading and the
            // form width.
            var labelColumn = OfferIconMatch.LabelColumn(listRows.Select(i => ctlRows[i].LabelEl.worldBound.x).ToList(),
                heads.Count > 0 ? heads.Min(h => h.Item3) : float.NaN, box.width);
            foreach (var del in icons)
            {
                var db = del.worldBound;
                // An icon is skipped when it is outside the band, already owned by a row, or
                // overlapping an owned icon. rowBoxes grows with each flag, so every icon claims
                // at most once.
                if (!InBand(db)
                    || rows.Any(r => r.DeleteIcon != null && r.DeleteIcon.Pointer == del.Pointer)
                    || rowBoxes.Any(r => r.Overlaps(db)))
                    continue;
                var dy = db.y + db.height / 2f;
                // Candidate labels end no more than 2 px past the icon's left edge and lie on its
                // line within 6 px. They are non-empty, not a heading or an Add text, not inside a
                // control, and not already a row label.
                var candidates = texts.Where(t =>
                {
                    var tb = t.worldBound;
                    return tb.xMax <= db.x + 2f && dy >= tb.y - 6f && dy <= tb.yMax + 6f
                           && !InsideControl(t, root) && SectionKey(Txt(t)) == null
                           && OfferUiText.LoanSectionKey(Txt(t)) == null
                           && !byLabel.ContainsKey(t.Pointer) && Txt(t).Length > 0
                           && !Regex.IsMatch(Txt(t), @"^\+?\s*(添加|Add|추가)\s*$", RegexOptions.IgnoreCase);
                }).ToList();
                // FlagLabel returns the index of the label (at) and of an optional text beside it
                // (beside), each negative when absent.
                var (at, beside) = OfferIconMatch.FlagLabel((db.x, db.y, db.width, db.height),
                    candidates.Select(t =>
                    {
                        var b = t.worldBound;
                        return (b.x, b.y, b.width, b.height, IsDateText(t), OutsideList(t) || OfferUiText.IsBarButton(Txt(t)));
                    }).ToList(),
                    boxes, labelColumn, maxGap, flagCols);
                if (at < 0) continue;
                var label = candidates[at];
                var lb = label.worldBound;
                // Loan flags take the nearest loan heading above the label; other flags use the
                // transfer headings.
                var section = loanForm
                    ? OfferIconMatch.SectionAbove(loanTexts.Select(h => (h.key, h.y)).ToList(), lb.y)
                    : SectionAt(headings, lb);
                // Loan flags need some section, while other flags are kept only in the "fees" and
                // "clauses" groups.
                if (loanForm ? section.Length == 0 : section != "fees" && section != "clauses") continue;
                var row = new Row
                {
                    LabelEl = label, Label = Txt(label), Section = section,
                    Kind = loanForm ? LoanFlagKind : "flag", DeleteIcon = del,
                    Target = loanForm && beside >= 0 ? Txt(candidates[beside]) : "",
                    Rect = UiTracker.Fmt(Rect.MinMaxRect(lb.x, Math.Min(lb.y, db.y),
                        db.xMax, Math.Max(lb.yMax, db.yMax))),
                };
                rows.Add(row);
                // Registering the label keeps it from being claimed by a later icon.
                byLabel[label.Pointer] = row;
                rowBoxes.Add(db);
            }
        }

        // Final order is top to bottom, then left to right. Index is the position in this order,
        // and Find's "#n" form looks rows up by it.
        rows = rows.OrderBy(r => r.LabelEl.worldBound.y).ThenBy(r => r.LabelEl.worldBound.x).ToList();
        for (int i = 0; i < rows.Count; i++) rows[i].Index = i;
        // Persons are assigned after indexing, so indices do not depend on them.
        AssignPersons(root, rows, texts);
        return rows;
    }

    /// The scroll view holding the form's group headings, if any.
    static ScrollView ListOf(List<VisualElement> texts)
    {
        // Starts from the first text that is a transfer or loan heading and returns its nearest
        // ScrollView ancestor, or null.
        var head = texts.FirstOrDefault(t => SectionKey(Txt(t)) != null || OfferUiText.LoanSectionKey(Txt(t)) != null);
        for (var v = head?.parent; v != null; v = v.parent)
        {
            var sv = v.TryCast<ScrollView>();
            if (sv != null) return sv;
        }
        return null;
    }

    /// <summary>
    /// Returns (x, top, width, height, label right edge), spanning from the label's left edge to
    /// the rightmost of combobox, dropdowns and steppers. Example: label x 100 and a combobox
    /// ending at 600 give a width of 500.
    /// </summary>
    static (float, float, float, float, float) RowBox(Row row)
    {
        var lb = row.LabelEl.worldBound;
        var cb = (row.Combo ?? row.ChoiceDrop).worldBound;
        var top = Math.Min(lb.y, cb.y);
        var bottom = Math.Max(lb.yMax, cb.yMax);
        var xMax = new VisualElement[] { row.Combo, row.ChoiceDrop, row.ExtraDrop, row.Minus, row.Plus }
            .Where(e => e != null)
            .Max(e => e.worldBound.xMax);
        return (lb.x, top, xMax - lb.x, bottom - top, lb.xMax);
    }

    /// Who each exchange row in the fees group is for, read off the person bindings laid over the form.
    static void AssignPersons(VisualElement root, List<Row> rows, List<VisualElement> texts)
    {
        // Nothing to do unless a fees row of kind "choice" exists.
        if (!rows.Any(r => r.Section == "fees" && r.Kind == "choice")) return;
        try
        {
            var bindings = GameSubsystems.Get<BindingSubsystem>();
            if (bindings == null) return;
            // Only binding nodes named like "exchange-person-name-remapper" are used, and team
            // variants containing "-team-" are skipped.
            foreach (var (key, _, rect) in UiTracker.BindKeysUnder(root, 600))
            {
                var k = new Bindings.Key(key);
                var node = bindings.GetNode(ref k);
                var name = node?.Name?.ToString() ?? "";
                if (!name.StartsWith("exchange-person-name-remapper") || name.Contains("-team-")) continue;
                // The person index comes from the first "binding" child that holds a
                // PersonReference; -1 means none was found.
                int index = -1;
                for (var n = node.FirstChild; n != null; n = n.NextSibling)
                {
                    if (n.Name != "binding") continue;
                    var person = n.Value?.TryCast<ReferenceTypedValue>()?.m_value?.TryCast<PersonReference>();
                    if (person != null)
                    {
                        index = person.m_index;
                        break;
                    }
                }
                if (index < 0) continue;
                // The bound rectangle is parsed as comma-separated numbers with y at position 1
                // and height at position 3. Example: "40,300,200,20" gives a centre of 310.
                var parts = rect.Split(',');
                if (parts.Length < 4 || !float.TryParse(parts[1], out var y) || !float.TryParse(parts[3], out var h)) continue;
                var cy = y + h / 2f;
                // Each person goes to the first fees choice row still without one whose label
                // centre lies within 12 px of that centre.
                var row = rows.FirstOrDefault(r => r.Section == "fees" && r.Kind == "choice" && r.Person == 0 && r.PersonName.Length == 0
                                                   && Math.Abs(r.LabelEl.worldBound.y + r.LabelEl.worldBound.height / 2f - cy) < 12f);
                if (row == null) continue;
                row.Person = GameData.UidFromPersonIndex(index);
                var lb = row.LabelEl.worldBound;
                // The shown name is the first text right of the label on the same line.
                var nameEl = texts
                    .Where(t => t.worldBound.x > lb.xMax && Math.Abs(t.worldBound.center.y - cy) < 12f)
                    .OrderBy(t => t.worldBound.x)
                    .FirstOrDefault();
                row.PersonName = nameEl == null ? "" : Txt(nameEl);
                // When the index maps to uid 0, the name becomes "?" plus the index, for example
                // "?17", replacing any text read.
                if (row.Person == 0) row.PersonName = "?" + index;
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"Offer exchange persons: {e.Message}");
        }
    }

    /// <summary>
    /// Collects up to 601 visible texts outside controls, since the loop stops once more than 600
    /// are held. They are sorted into lines by y divided by 4 and rounded, then by x, and each
    /// becomes [x, y, width, height, text] in whole pixels.
    /// </summary>
    static List<object> Texts(VisualElement root)
    {
        var found = new List<(Rect, string)>();
        foreach (var d in NegoUi.Descendants(root, 60000))
        {
            if (TypeName(d) != "SIText" || !Visible(d)) continue;
            var t = Txt(d);
            if (t.Length == 0 || InsideControl(d, root)) continue;
            found.Add((d.worldBound, t));
            if (found.Count > 600) break;
        }
        return found
            .OrderBy(x => Math.Round((double)(x.Item1.y / 4f)))
            .ThenBy(x => x.Item1.x)
            .Select(x => (object)new object[]
            {
                Math.Round((double)x.Item1.x), Math.Round((double)x.Item1.y),
                Math.Round((double)x.Item1.width), Math.Round((double)x.Item1.height), x.Item2,
            })
            .ToList();
    }

    /// <summary>
    /// Gives {"tool": null} when no form is shown. CheckGuard here checks only the offer guard, so
    /// a non-empty expectedGuard that no longer matches, or a form not open for negotiation,
    /// throws.
    /// </summary>
    public static Dictionary<string, object> State(bool lite = false, string expectedGuard = "")
    {
        var tool = Tool();
        if (tool == null) return new Dictionary<string, object> { ["tool"] = null };
        CheckGuard(tool, "", expectedGuard);
        LastId = tool.Id;
        // The sell guard is non-empty only while the human is known to be the selling side.
        var sellGuard = SellGuard(tool);
        var guard = Guard(tool);
        // Counterability is worked out only when a sell guard exists.
        var counterable = sellGuard.Length > 0 && Counterable(tool);
        var rows = Rows(tool.El).Select(r => (object)new Dictionary<string, object>
        {
            ["i"] = r.Index, ["label"] = r.Label, ["value"] = r.Value, ["raw"] = r.Raw, ["kind"] = r.Kind,
            ["target"] = r.Target, ["section"] = r.Section, ["rect"] = r.Rect,
            ["steppers"] = r.Minus != null && r.Plus != null, ["editable"] = Editable(r),
            ["deletable"] = r.DeleteIcon != null, ["person"] = r.Person, ["name"] = r.PersonName, ["setting"] = r.Setting,
        }).ToList();
        // The lite answer leaves out the header, texts, buttons and binding keys.
        if (lite)
            return new Dictionary<string, object>
            {
                ["tool"] = tool.Id, ["rows"] = rows, ["lastType"] = LastTypeResult, ["op"] = OpState(""),
                ["sellGuard"] = sellGuard, ["offerGuard"] = guard, ["counterable"] = counterable,
            };
        var (club, player) = Header(tool.El);
        // Up to 12 binding keys under the form are listed as hexadecimal key and rectangle.
        var keys = UiTracker.BindKeysUnder(tool.El, 12);
        var buying = HumanIsBuying(tool);
        return new Dictionary<string, object>
        {
            ["tool"] = tool.Id,
            ["key"] = tool.Key.ToString("X"),
            ["ptr"] = tool.El.Pointer.ToInt64().ToString("X"),
            ["rect"] = UiTracker.Fmt(tool.El.worldBound),
            ["club"] = club,
            ["player"] = player,
            ["buying"] = buying,
            ["sellGuard"] = sellGuard,
            ["offerGuard"] = guard,
            ["counterable"] = counterable,
            ["rows"] = rows,
            ["texts"] = Texts(tool.El),
            ["buttons"] = NegoUi.Buttons(tool.El),
            ["keys"] = keys.Select(k => (object)new Dictionary<string, object> { ["key"] = k.Item1.ToString("X"), ["rect"] = k.Item3 }).ToList(),
            ["lastType"] = LastTypeResult,
            ["op"] = OpState(""),
        };
    }

    /// <summary>
    /// Uses the panel's own key, else the first binding key found under its element, else 0.
    /// </summary>
    internal static ulong RootKey(UiTracker.SiPanel tool)
    {
        if (tool.Key != 0) return tool.Key;
        var keys = UiTracker.BindKeysUnder(tool.El, 4);
        return keys.Count > 0 ? keys[0].Item1 : 0;
    }

    /// <summary>
    /// Under the root node, finds a child whose name starts with "transfer-offer" and returns the
    /// key of its "transferoffer" child, matched case-insensitively. Gives 0 when there is none or
    /// on an exception, which is logged.
    /// </summary>
    internal static ulong OfferNode(ulong rootKey)
    {
        try
        {
            var bindings = GameSubsystems.Get<BindingSubsystem>();
            var key = new Bindings.Key(rootKey);
            var node = bindings == null ? null : bindings.GetNode(ref key);
            for (var n = node?.FirstChild; n != null; n = n.NextSibling)
            {
                if (!(n.Name ?? "").StartsWith("transfer-offer")) continue;
                for (var c = n.FirstChild; c != null; c = c.NextSibling)
                    if (string.Equals(c.Name, "transferoffer", StringComparison.OrdinalIgnoreCase))
                        return c.Key.m_key;
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"Offer node: {e.Message}");
        }
        return 0;
    }

    /// Whether the human is the buying side, read once per editor from the offer's binding; null until known.
    internal static bool? HumanIsBuying(UiTracker.SiPanel tool)
    {
        var editor = Editor(tool);
        // A new read starts only when the editor identity differs from the last one; the same
        // editor keeps its earlier result, even a null one.
        if (_dir == null || _dir.Editor != editor)
        {
            var dir = new DirRead { Editor = editor };
            // _dir is set before binding, so a callback fired during BindOneShot already writes
            // into this read.
            _dir = dir;
            try
            {
                // With no offer node, the read is marked done with an empty value, so this
                // editor's direction stays null.
                if (editor.Offer == 0)
                {
                    dir.Got = true;
                }
                else
                {
                    var bindings = GameSubsystems.Get<BindingSubsystem>();
                    var key = new Bindings.Key(editor.Offer);
                    var name = Il2CppSystem.MemoryExtensions.AsSpan("HumanIsBuying");
                    // The one-shot callback may fire now or later; it marks the read done and
                    // stores the value as text.
                    Bindings.ValueChangedCallback cb = new Action<Bindings.Key, TypedValue>((k, v) =>
                    {
                        dir.Got = true;
                        try { dir.Value = v?.AsString() ?? ""; }
                        catch { }
                    });
                    // The delegate is held on the DirRead for as long as the read itself.
                    dir.Cb = cb;
                    var bound = bindings.BindOneShot(ref key, ref name, DirOwner, cb);
                    var node = bindings.GetNode(ref bound);
                    // When the bound node already carries a value and no callback has come yet,
                    // the value is read directly.
                    if (node != null && node.Value != null && !dir.Got)
                    {
                        try
                        {
                            dir.Value = node.Value.AsString();
                            dir.Got = true;
                        }
                        catch { }
                    }
                }
            }
            catch (Exception e)
            {
                // A failed read is marked done, so it is not retried for this editor and yields
                // null.
                dir.Got = true;
                Plugin.L.LogWarning($"Offer direction: {e.Message}");
            }
        }
        if (!_dir.Got) return null;
        // Only "True" or "False", in any case, give an answer; any other text leaves the direction
        // unknown.
        if (string.Equals(_dir.Value, "True", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(_dir.Value, "False", StringComparison.OrdinalIgnoreCase)) return false;
        return null;
    }

    /// <summary>
    /// Makes the next HumanIsBuying call read the direction again, even for the same editor.
    /// </summary>
    internal static void ForgetDirection() => _dir = null;

    /// <summary>
    /// Builds the editor's identity from the panel pointer, its show, attach and bind counters, the
    /// data generation, and the root and offer binding keys. A change in any of these makes a
    /// different identity.
    /// </summary>
    static EditorIdentity Editor(UiTracker.SiPanel tool)
    {
        var root = RootKey(tool);
        return new EditorIdentity(tool.El.Pointer, tool.Shows, tool.Attaches, tool.Binds, GameData.Generation, root, OfferNode(root));
    }

    /// <summary>
    /// Empty with no tool, and also empty when the root or offer key is 0.
    /// </summary>
    internal static string Guard(UiTracker.SiPanel tool) => tool != null ? Editor(tool).Guard : "";

    /// <summary>
    /// Empty unless the human is known to be selling.
    /// </summary>
    internal static string SellGuard(UiTracker.SiPanel tool) =>
        tool != null && HumanIsBuying(tool) == false ? Guard(tool) : "";

    /// <summary>
    /// Empty guard strings skip their checks. A sell guard must still match and the offer must
    /// still be counterable. With an offer guard, a form where the human is not known to be buying
    /// must be counterable.
    /// </summary>
    static void CheckGuard(UiTracker.SiPanel tool, string sellGuard, string guard)
    {
        if (guard.Length > 0 && Guard(tool) != guard)
            throw new InvalidOperationException("offer form changed");
        if (sellGuard.Length > 0 && (SellGuard(tool) != sellGuard || !Counterable(tool)))
            throw new InvalidOperationException("incoming offer changed or is no longer open for negotiation");
        if (guard.Length > 0 && HumanIsBuying(tool) != true && !Counterable(tool))
            throw new InvalidOperationException("offer is not open for negotiation");
    }

    /// <summary>
    /// "#n" picks by row index, for example "#3". With any guard the exact label must match exactly
    /// one row; without guards, exact matches come first, then substring matches, and nth chooses
    /// among them.
    /// </summary>
    static Row Find(string label, int nth, string sellGuard = "", string guard = "")
    {
        var tool = Tool() ?? throw new InvalidOperationException("offer form not shown");
        CheckGuard(tool, sellGuard, guard);
        var rows = Rows(tool.El);
        if (label.Length > 1 && label[0] == '#' && int.TryParse(label.Substring(1), out var ix))
            return rows.FirstOrDefault(r => r.Index == ix)
                   ?? throw new InvalidOperationException($"no row {label} (have {rows.Count})");
        var matches = rows.Where(r => r.Label == label).ToList();
        var strict = sellGuard.Length > 0 || guard.Length > 0;
        if (strict && matches.Count != 1)
            throw new InvalidOperationException($"row '{label}' is not unique");
        if (matches.Count == 0 && !strict)
            matches = rows.Where(r => r.Label.Contains(label)).ToList();
        if (nth < 0 || matches.Count <= nth)
            throw new InvalidOperationException($"no row '{label}' #{nth} (have {matches.Count})");
        return matches[nth];
    }

    /// Opens the amount box; the value itself is written a few frames later by Tick.
    public static string Type(string label, int nth, long value, string sellGuard = "", string guard = "")
    {
        Row row;
        EditorIdentity editor;
        try
        {
            // The identity is captured before the row is looked up, and Tick compares the form
            // against it before writing.
            editor = Editor(Tool() ?? throw new InvalidOperationException("offer form not shown"));
            row = Find(label, nth, sellGuard, guard);
        }
        catch (Exception e)
        {
            // Failures are recorded for State and then rethrown to the caller.
            LastTypeResult = "error: " + e.Message;
            throw;
        }
        // Returns, and records, an error text instead of throwing when the row has no editable
        // amount box.
        if (!Editable(row) || row.Field == null || row.Combo == null)
            return LastTypeResult = $"error: row '{row.Label}' has no editable amount box";
        Button field = null;
        // The first button with the selection-field class is clicked to open the box; without one,
        // the write is still scheduled.
        foreach (var d in NegoUi.Descendants(row.Combo, 200))
        {
            if (!UiTracker.Classes(d).Contains("si-combobox__selection-field")) continue;
            var b = d.TryCast<Button>();
            if (b != null)
            {
                field = b;
                break;
            }
        }
        if (field != null && !Enabled(field))
            return LastTypeResult = $"error: row '{row.Label}' has a disabled amount box";
        field?.clickable?.Invoke((EventBase)null);
        // Replaces any earlier pending write, which is then dropped.
        _pending = new Pending
        {
            Label = label, Nth = nth, Value = value, Frame = Time.frameCount,
            SellGuard = sellGuard, Guard = guard, Editor = editor,
        };
        LastTypeResult = "";
        return $"typing {value} into '{row.Label}'" + (field == null ? " (no selection field)" : "");
    }

    /// <summary>
    /// Clicks Plus for a positive delta and Minus otherwise, up to |delta| times, stopping early
    /// once the button disables. A delta of 0 checks Minus but clicks nothing.
    /// </summary>
    public static string Step(string label, int nth, int delta, string sellGuard = "", string guard = "")
    {
        var row = Find(label, nth, sellGuard, guard);
        var button = delta > 0 ? row.Plus : row.Minus;
        if (!Editable(row) || !Enabled(button))
            throw new InvalidOperationException($"row '{row.Label}' cannot be stepped");
        for (int i = 0; i < Math.Abs(delta) && Enabled(button); i++)
            button.clickable?.Invoke((EventBase)null);
        return $"stepped '{row.Label}' {delta:+0;-0}";
    }

    public static void Tick()
    {
        // The timed operation advances on every Tick, whether or not a write is pending.
        AdvanceOp();
        var pending = _pending;
        // Waits at least 3 frames after Type before writing.
        if (pending == null || Time.frameCount < pending.Frame + 3) return;
        // Cleared before the attempt, so each request is tried once, whatever the outcome.
        _pending = null;
        try
        {
            var tool = Tool();
            // A form whose identity changed since Type is not written to.
            if (tool == null || Editor(tool) != pending.Editor)
            {
                LastTypeResult = "error: offer form changed";
                return;
            }
            var row = Find(pending.Label, pending.Nth, pending.SellGuard, pending.Guard);
            if (row.Field == null || !Enabled(row.Field) || !Editable(row))
            {
                LastTypeResult = "error: no editable field";
                return;
            }
            // The old value is the displayed text read by Find, not the raw number.
            var before = row.Value;
            row.Field.Focus();
            row.Field.value = pending.Value;
            row.Field.Blur();
            LastTypeResult = $"set '{row.Label}' {before} -> {pending.Value}";
        }
        catch (Exception e)
        {
            LastTypeResult = "error: " + e.Message;
        }
    }

    public static Dictionary<string, object> OpState(string expectedGuard = "")
    {
        // With a guard, a form that changed, or an operation started under another guard, reports
        // "failed" without touching _op.
        if (expectedGuard.Length > 0)
        {
            var tool = Tool();
            if (tool == null || Guard(tool) != expectedGuard)
                return new Dictionary<string, object> { ["state"] = "failed", ["text"] = "offer form changed" };
            if (_op != null && _op.Guard != expectedGuard)
                return new Dictionary<string, object> { ["state"] = "failed", ["text"] = "offer operation changed" };
        }
        if (_op == null) return null;
        // A finished operation reports its Result; a running one reports its kind and current
        // step.
        return _op.Result ?? new Dictionary<string, object> { ["state"] = "running", ["kind"] = _op.Kind, ["step"] = _op.Step };
    }

    /// <summary>
    /// Null when start calls may proceed, meaning no operation exists or the last one has finished.
    /// </summary>
    static string Busy() => _op == null || _op.Result != null ? null : "busy: " + _op.Kind;

    /// <summary>
    /// Row signature used as a multiset entry to compare the rows before and after an operation.
    /// </summary>
    static string Sig(Row r) => r.Label + "|" + r.Target + "|" + r.Value + PersonSuffix(r);

    internal static string PersonSuffix(Row r) => FormSigCore.PersonSuffix(r.Person, r.PersonName);

    /// <summary>
    /// Extra entries are copied over the standard ones and may overwrite them. The Result it stores
    /// ends the operation, and Busy then lets the next one start.
    /// </summary>
    static void Finish(bool ok, string text, Dictionary<string, object> extra = null)
    {
        var result = new Dictionary<string, object>
        {
            ["state"] = ok ? "done" : "failed", ["kind"] = _op.Kind, ["text"] = text, ["log"] = _op.Log,
        };
        if (extra != null)
            foreach (var kv in extra) result[kv.Key] = kv.Value;
        _op.Result = result;
        var tool = Tool();
        // The form is scrolled back to the top after a loan operation, or whenever the form now
        // counts as a loan form.
        if (tool != null && (_op.Loan || IsLoanForm(tool.El)))
            ScrollToTop(tool.El);
        Plugin.L.LogInfo($"Offer {_op.Kind}: {(ok ? "ok" : "failed")} — {text}");
    }

    static Dictionary<string, object> RowInfo(Row r) => new()
    {
        ["i"] = r.Index, ["label"] = r.Label, ["value"] = r.Value, ["raw"] = r.Raw,
        ["kind"] = r.Kind, ["target"] = r.Target, ["section"] = r.Section,
    };

    /// <summary>
    /// Hands the button found by text, the section's rule and a deferred rule search to
    /// MenuButtons.Choose, which decides which one is used.
    /// </summary>
    static VisualElement AddButton(VisualElement root, string section)
    {
        var texts = NegoUi.Descendants(root, 60000).Where(d => TypeName(d) == "SIText" && Visible(d)).ToList();
        var rule = MenuButtonCore.OfferRule(section);
        return MenuButtons.Choose("offer", section, AddButtonByText(texts, section), rule, () => MenuButtons.Find(texts, rule));
    }

    /// <summary>
    /// On loan sections the one heading with that key must exist exactly once, and the Add text to
    /// its right within 16 px vertically is taken, nearest first. Elsewhere it is the topmost Add
    /// text whose section, by the headings above it, is the one asked for.
    /// </summary>
    static VisualElement AddButtonByText(List<VisualElement> texts, string section)
    {
        var heads = Headings(texts);
        var adds = texts.Where(d => Regex.IsMatch(Txt(d), @"^\+?\s*(添加|Add|추가)\s*$", RegexOptions.IgnoreCase)).ToList();
        if (OfferUiText.IsLoanSectionKey(section))
        {
            var titles = texts.Where(d => OfferUiText.LoanSectionKey(Txt(d)) == section).ToList();
            if (titles.Count != 1) return null;
            var tb = titles[0].worldBound;
            return adds
                .Where(a => a.worldBound.x > tb.x && Math.Abs(a.worldBound.center.y - tb.center.y) < 16f)
                .OrderBy(a => Math.Abs(a.worldBound.center.y - tb.center.y))
                .FirstOrDefault();
        }
        if (heads.Count == 0) return null;
        return adds
            .Where(a => SectionAt(heads, a.worldBound) == section)
            .OrderBy(a => a.worldBound.y)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the busy text instead of throwing while another operation runs. The path is split on
    /// '&gt;', so "A &gt; B" becomes ["A", "B"], and an empty path throws. Due is set to now, so
    /// the next Tick acts.
    /// </summary>
    public static string StartAdd(string menu, string path, string guard = "", string expect = "")
    {
        var busy = Busy();
        if (busy != null) return busy;
        var tool = Tool() ?? throw new InvalidOperationException("offer form not shown");
        CheckGuard(tool, "", guard);
        var steps = path.Split('>').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        if (steps.Length == 0) throw new ArgumentException("empty path");
        _op = new Op
        {
            Kind = "add", Menu = menu, Path = steps, Due = Time.realtimeSinceStartup,
            Editor = Editor(tool), Guard = guard, Expect = (expect ?? "").Trim(),
        };
        StartRead(tool);
        return "adding " + menu + " > " + string.Join(" > ", steps);
    }

    /// Records the rows before a change; a loan form is first scrolled to the top and read once it settles.
    static void StartRead(UiTracker.SiPanel tool)
    {
        if (IsLoanForm(tool.El))
        {
            // On loan forms Before is filled later, by AdvanceOp, after the form has been at the
            // top for 0.4 s.
            _op.Loan = _op.BeforePending = true;
            ScrollToTop(tool.El);
            _op.Due = Time.realtimeSinceStartup + 0.4f;
            return;
        }
        foreach (var r in Rows(tool.El)) _op.Before.Add(Sig(r));
    }

    /// <summary>
    /// Listing changes no rows, so no before-state is recorded.
    /// </summary>
    public static string StartList(string menu, string guard = "")
    {
        var busy = Busy();
        if (busy != null) return busy;
        var tool = Tool() ?? throw new InvalidOperationException("offer form not shown");
        CheckGuard(tool, "", guard);
        _op = new Op
        {
            Kind = "list", Menu = menu, Due = Time.realtimeSinceStartup,
            Editor = Editor(tool), Guard = guard, Loan = IsLoanForm(tool.El),
        };
        return "listing " + menu;
    }

    /// <summary>
    /// Find is called only so that a missing row throws here, not later in the operation.
    /// </summary>
    public static string StartOptions(string label, int nth, string guard = "", string path = "")
    {
        var busy = Busy();
        if (busy != null) return busy;
        var tool = Tool() ?? throw new InvalidOperationException("offer form not shown");
        Find(label, nth, "", guard);
        _op = new Op
        {
            Kind = "options", Label = label, Nth = nth, Due = Time.realtimeSinceStartup,
            Editor = Editor(tool), Guard = guard, Path = OfferUiText.SplitPath(path),
        };
        return $"reading the options of '{label}'" + (_op.Path.Length != 0 ? " > " + string.Join(" > ", _op.Path) : "");
    }

    /// <summary>
    /// The before-state is recorded at once, without the loan scroll that StartRead does.
    /// </summary>
    public static string StartXPick(string label, int nth, string path, string guard = "")
    {
        var busy = Busy();
        if (busy != null) return busy;
        var tool = Tool() ?? throw new InvalidOperationException("offer form not shown");
        Find(label, nth, "", guard);
        var steps = OfferUiText.SplitPath(path);
        if (steps.Length < 2) throw new ArgumentException("a path of at least two levels is needed");
        _op = new Op
        {
            Kind = "xpick", Label = label, Nth = nth, Path = steps, Due = Time.realtimeSinceStartup,
            Editor = Editor(tool), Guard = guard,
        };
        foreach (var r in Rows(tool.El)) _op.Before.Add(Sig(r));
        return $"choosing {string.Join(" > ", steps)} in '{label}' #{nth}";
    }

    /// <summary>
    /// The option is trimmed; AdvancePick compares against it exactly, or by prefix when no guard
    /// is set.
    /// </summary>
    public static string StartPick(string label, int nth, string option, string guard = "")
    {
        var busy = Busy();
        if (busy != null) return busy;
        var tool = Tool() ?? throw new InvalidOperationException("offer form not shown");
        Find(label, nth, "", guard);
        _op = new Op
        {
            Kind = "pick", Label = label, Nth = nth, Option = option.Trim(), Due = Time.realtimeSinceStartup,
            Editor = Editor(tool), Guard = guard,
        };
        return $"choosing '{option}' in '{label}' #{nth}";
    }

    /// <summary>
    /// The before-state feeds the count comparison in AdvanceRemove.
    /// </summary>
    public static string StartRemove(string label, int nth, string guard = "")
    {
        var busy = Busy();
        if (busy != null) return busy;
        var tool = Tool() ?? throw new InvalidOperationException("offer form not shown");
        Find(label, nth, "", guard);
        _op = new Op
        {
            Kind = "remove", Label = label, Nth = nth, Due = Time.realtimeSinceStartup,
            Editor = Editor(tool), Guard = guard,
        };
        StartRead(tool);
        return $"removing '{label}' #{nth}";
    }

    static void AdvanceOp()
    {
        var op = _op;
        // Does nothing while no unfinished operation exists or its Due time has not come.
        if (op == null || op.Result != null || Time.realtimeSinceStartup < op.Due) return;
        try
        {
            var tool = Tool();
            if (tool == null)
            {
                Finish(false, "offer form closed");
                return;
            }
            if (Editor(tool) != op.Editor)
            {
                Finish(false, "offer form changed");
                return;
            }
            // A guard mismatch throws, and the catch below turns it into a failed result.
            CheckGuard(tool, "", op.Guard);
            // The deferred before-state of a loan form is taken on the first advance after the
            // scroll to the top.
            if (op.BeforePending)
            {
                foreach (var r in Rows(tool.El)) op.Before.Add(Sig(r));
                op.HeadsBefore = LoanHeads(tool.El);
                op.BeforePending = false;
            }
            switch (op.Kind)
            {
                case "add": AdvanceAdd(op, tool.El); break;
                case "list": AdvanceList(op, tool.El); break;
                case "options": AdvanceOptions(op); break;
                case "xpick": AdvanceXPick(op, tool.El); break;
                case "pick": AdvancePick(op); break;
                case "remove": AdvanceRemove(op, tool.El); break;
            }
        }
        catch (Exception e)
        {
            Finish(false, "error: " + e.Message);
        }
    }

    /// <summary>
    /// Clicks the opener again only while it still shows menu items; any exception is ignored.
    /// </summary>
    static void CloseMenu(Op op)
    {
        try
        {
            if (op.Clicked != null && NegoUi.MenuItems(op.Clicked).Count > 0)
                NegoUi.ClickCenter(op.Clicked);
        }
        catch { }
    }

    /// <summary>
    /// Distinct item texts, in first-seen order.
    /// </summary>
    static List<string> Options(List<(string, VisualElement, bool)> items) =>
        items.Select(x => x.Item1).Distinct().ToList();

    static void AdvanceList(Op op, VisualElement tool)
    {
        // Phase 0 finds and clicks the section's add button, after the loan settle, and then waits
        // 0.8 s for the menu.
        if (op.Phase == 0)
        {
            var add = AddButton(tool, op.Menu);
            if (add == null)
            {
                Finish(false, $"no add button under '{op.Menu}'");
                return;
            }
            if (Settle(op, add)) return;
            Show(add);
            op.Clicked = add;
            NegoUi.ClickCenter(add);
            op.Phase = 1;
            op.Due = Time.realtimeSinceStartup + 0.8f;
            return;
        }
        var items = NegoUi.MenuItems(tool);
        // An empty menu is read again up to three more times, 0.6 s apart.
        if (items.Count == 0 && ++op.Tries < 4)
        {
            op.Due = Time.realtimeSinceStartup + 0.6f;
            return;
        }
        // Disabled options are those whose third item value is set.
        var extra = new Dictionary<string, object>
        {
            ["options"] = Options(items),
            ["disabled"] = items.Where(x => x.Item3).Select(x => x.Item1).Distinct().ToList(),
        };
        CloseMenu(op);
        Finish(items.Count > 0, $"{items.Count} items", extra);
    }

    /// <summary>
    /// The row is found again on every advance, so its controls are always current.
    /// </summary>
    static void AdvanceOptions(Op op)
    {
        var row = Find(op.Label, op.Nth, "", op.Guard);
        var drop = row.ChoiceDrop ?? row.Combo;
        if (!Enabled(drop))
        {
            Finish(false, $"row '{row.Label}' has no enabled dropdown");
            return;
        }
        if (op.Phase == 0)
        {
            Show(row.LabelEl);
            op.Clicked = drop;
            NegoUi.ClickCenter(drop);
            op.Phase = 1;
            op.Due = Time.realtimeSinceStartup + 0.8f;
            return;
        }
        var items = NegoUi.MenuItems(row.LabelEl);
        if (items.Count == 0 && ++op.Tries < 4)
        {
            op.Due = Time.realtimeSinceStartup + 0.6f;
            return;
        }
        // While a path remains, Walk hovers one level per advance without clicking. After the last
        // level it waits 0.3 s, then reads the menu once more.
        if (op.Step < op.Path.Length)
        {
            if (Walk(op, items, false) <= 0) return;
            if (op.Step < op.Path.Length) return;
            op.Phase = 2;
            op.Tries = 0;
            op.Due = Time.realtimeSinceStartup + 0.3f;
            return;
        }
        // After a path, only items from levels not yet passed are reported, so parent entries are
        // left out.
        var shown = op.Path.Length != 0 ? items.Where(x => !op.Seen.Contains(x.Item2.Pointer)).ToList() : items;
        var options = Options(shown);
        CloseMenu(op);
        // Success when options were shown, or when a path was walked, even if it ended in no
        // options.
        Finish(shown.Count > 0 || op.Path.Length != 0, $"{options.Count} options",
            new Dictionary<string, object> { ["options"] = options });
    }

    /// One level of a submenu path: hover the entry, wait for its submenu, and click on the last level when picking.
    /// Returns 1 when the level is done, 0 to wait, -1 when the operation has failed.
    static int Walk(Op op, List<(string, VisualElement, bool)> items, bool pick)
    {
        // Items of levels already passed are ignored, so a submenu's entries can be told apart
        // from its parents'.
        var fresh = items.Where(x => !op.Seen.Contains(x.Item2.Pointer)).ToList();
        var want = op.Path[op.Step];
        var last = op.Step == op.Path.Length - 1;
        // The hover key binds the hover state to this step and this text.
        var key = op.Step + ":" + want;
        var hits = fresh.Where(x => x.Item1 == want).ToList();
        if (op.Hovered == key)
        {
            // Items missing from the hovered level's snapshot count as a newly opened submenu.
            var opened = fresh.Where(x => !op.Level.Contains(x.Item2.Pointer)).ToList();
            if (last && pick)
            {
                // On the last level when picking, the one matching entry is clicked; none or
                // several fail.
                if (hits.Count != 1)
                {
                    CloseMenu(op);
                    Finish(false, $"'{want}' is on {hits.Count} items", new Dictionary<string, object> { ["level"] = op.Step });
                    return -1;
                }
                op.Log.Add($"click '{want}': " + NegoUi.ClickCenter(hits[0].Item2));
                op.Step++;
                op.Tries = 0;
                op.Due = Time.realtimeSinceStartup + 0.9f;
                return 1;
            }
            // A submenu opened: this level's items move to Seen and the next step starts 0.3 s
            // later.
            if (opened.Count > 0)
            {
                foreach (var p in op.Level) op.Seen.Add(p);
                op.Level.Clear();
                op.Hovered = "";
                op.Clicked2 = false;
                op.Step++;
                op.Tries = 0;
                op.Due = Time.realtimeSinceStartup + 0.3f;
                return 1;
            }
            // Waits up to three times, 0.4 s apart, for a submenu.
            if (++op.Tries < 3)
            {
                op.Due = Time.realtimeSinceStartup + 0.4f;
                return 0;
            }
            // When picking, an entry that opened nothing on hover is clicked once, and the waiting
            // starts over.
            if (pick && !op.Clicked2 && hits.Count == 1)
            {
                op.Clicked2 = true;
                op.Tries = 0;
                op.Log.Add($"click '{want}' (nothing opened on hover): " + NegoUi.ClickCenter(hits[0].Item2));
                op.Due = Time.realtimeSinceStartup + 0.9f;
                return 0;
            }
            // When only listing, a last level that opens nothing still counts as done.
            if (!pick && last)
            {
                foreach (var p in op.Level) op.Seen.Add(p);
                op.Level.Clear();
                op.Hovered = "";
                op.Step++;
                op.Due = Time.realtimeSinceStartup + 0.1f;
                return 1;
            }
            CloseMenu(op);
            Finish(false, $"nothing opened under '{want}'", new Dictionary<string, object> { ["level"] = op.Step });
            return -1;
        }
        // A missing entry is looked for again up to five times, 0.5 s apart; the sixth miss fails
        // and lists what was shown.
        if (hits.Count == 0)
        {
            if (++op.Tries < 6)
            {
                op.Due = Time.realtimeSinceStartup + 0.5f;
                return 0;
            }
            var options = Options(fresh);
            CloseMenu(op);
            Finish(false, $"'{want}' is not in the menu", new Dictionary<string, object> { ["level"] = op.Step, ["options"] = options });
            return -1;
        }
        if (hits.Count > 1)
        {
            CloseMenu(op);
            Finish(false, $"'{want}' is on {hits.Count} items of the menu",
                new Dictionary<string, object> { ["level"] = op.Step, ["ambiguous"] = true, ["options"] = Options(fresh) });
            return -1;
        }
        if (hits[0].Item3)
        {
            CloseMenu(op);
            Finish(false, $"'{want}' is greyed out", new Dictionary<string, object> { ["level"] = op.Step, ["disabled"] = true });
            return -1;
        }
        // The current items become this level's snapshot, so the next advance can spot what the
        // hover opened.
        op.Hovered = key;
        op.Level = fresh.Select(x => (nint)x.Item2.Pointer).ToHashSet();
        op.Tries = 0;
        op.Log.Add($"hover '{want}': " + NegoUi.HoverCenter(hits[0].Item2));
        op.Due = Time.realtimeSinceStartup + 0.6f;
        return 0;
    }

    static void AdvanceXPick(Op op, VisualElement tool)
    {
        // Phase 0 opens the dropdown, phase 1 walks the path with clicks, and phase 2 compares the
        // rows.
        var row = Find(op.Label, op.Nth, "", op.Guard);
        var drop = row.ChoiceDrop ?? row.Combo;
        if (!Enabled(drop))
        {
            Finish(false, $"row '{row.Label}' has no enabled dropdown");
            return;
        }
        if (op.Phase == 0)
        {
            Show(row.LabelEl);
            op.Clicked = drop;
            NegoUi.ClickCenter(drop);
            op.Phase = 1;
            op.Due = Time.realtimeSinceStartup + 0.8f;
            return;
        }
        if (op.Phase == 1)
        {
            var items = NegoUi.MenuItems(row.LabelEl);
            if (items.Count == 0)
            {
                if (++op.Tries < 4)
                {
                    op.Due = Time.realtimeSinceStartup + 0.6f;
                    return;
                }
                Finish(false, "the dropdown did not open");
                return;
            }
            if (Walk(op, items, true) == 1 && op.Step >= op.Path.Length)
            {
                op.Phase = 2;
                op.Tries = 0;
            }
            return;
        }
        var rows = Rows(tool);
        // Multiset difference: each earlier signature cancels one current row, and what is left
        // was added. Example: two "A|x|1" before and three now leave one added.
        var before = op.Before.GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count());
        var added = new List<Row>();
        foreach (var r in rows)
        {
            var sig = Sig(r);
            if (before.TryGetValue(sig, out var n) && n > 0) before[sig] = n - 1;
            else added.Add(r);
        }
        if (added.Count == 0)
        {
            if (++op.Tries < 5)
            {
                op.Due = Time.realtimeSinceStartup + 0.8f;
                return;
            }
            CloseMenu(op);
            Finish(false, "no row was added");
            return;
        }
        // More than one new row fails and lists them all, since the pick cannot be told apart.
        if (added.Count > 1)
        {
            Finish(false, $"{added.Count} rows were added",
                new Dictionary<string, object> { ["rows"] = added.Select(RowInfo).ToList() });
            return;
        }
        Finish(true, $"added '{added[0].Label}' {added[0].PersonName}".Trim(),
            new Dictionary<string, object> { ["row"] = RowInfo(added[0]), ["count"] = rows.Count });
    }

    static void AdvanceAdd(Op op, VisualElement tool)
    {
        if (op.Phase == 0)
        {
            var add = AddButton(tool, op.Menu);
            if (add == null)
            {
                Finish(false, $"no add button under '{op.Menu}'");
                return;
            }
            if (Settle(op, add)) return;
            Show(add);
            op.Clicked = add;
            NegoUi.ClickCenter(add);
            op.Phase = 1;
            op.Due = Time.realtimeSinceStartup + 0.8f;
            return;
        }
        if (op.Phase == 1)
        {
            // The entry is found by MenuIndex; only when that reports no index error does a prefix
            // match stand in.
            var items = NegoUi.MenuItems(tool);
            var want = op.Path[op.Step];
            var (entry, indexError) = MenuIndex.Entry(items, want);
            if (entry.Item2 == null && indexError == null)
                entry = items.FirstOrDefault(x => NegoUi.OptionStarts(x.Item1, want));
            if (entry.Item2 == null)
            {
                // On the third try at a deeper level, the previous level's entry is clicked again,
                // by text or by the element clicked before, as MenuIndexCore.ClickAgain decides;
                // any other answer fails.
                if (op.Step > 0 && op.Tries == 2)
                {
                    var prev = op.Path[op.Step - 1];
                    switch (MenuIndexCore.ClickAgain(prev, NegoUi.IsOpenEntry(items, op.StepEl)))
                    {
                        case MenuIndexCore.Again.ByText:
                            var again = MenuIndex.Entry(items, prev).Item1;
                            if (again.Item2 != null)
                                op.Log.Add("click again: " + NegoUi.ClickCenter(again.Item2));
                            break;
                        case MenuIndexCore.Again.Remembered:
                            op.Log.Add("click again: " + NegoUi.ClickCenter(op.StepEl));
                            break;
                        default:
                            CloseMenu(op);
                            Finish(false, $"'{prev}': the entry clicked at that level is gone (not looked for again by position)",
                                new Dictionary<string, object> { ["level"] = op.Step - 1 });
                            return;
                    }
                }
                // Up to six tries, 0.6 s apart, before the level fails.
                if (++op.Tries < 6)
                {
                    op.Due = Time.realtimeSinceStartup + 0.6f;
                    return;
                }
                var options = Options(items);
                CloseMenu(op);
                if (indexError != null)
                {
                    Finish(false, $"'{want}': {indexError}",
                        new Dictionary<string, object> { ["level"] = op.Step, ["index"] = true, ["options"] = options });
                    return;
                }
                Finish(false, $"'{want}' is not in the menu",
                    new Dictionary<string, object> { ["level"] = op.Step, ["options"] = options });
                return;
            }
            var shown = MenuIndex.Shown(want, entry.Item1);
            // When MenuIndexCore.Checks calls for it, the entry's type is checked once per
            // operation, polled every 0.2 s, and true is passed from the sixth try on. A mismatch
            // fails.
            if (!op.TypeOk && MenuIndexCore.Checks(want, op.Expect))
            {
                var (ready, same, held) = MenuIndex.CheckType(entry.Item2, op.Expect, "offer:" + op.GetHashCode(), ++op.TypeTries >= 6);
                if (!ready)
                {
                    op.Due = Time.realtimeSinceStartup + 0.2f;
                    return;
                }
                if (!same)
                {
                    CloseMenu(op);
                    Finish(false, $"'{shown}': the entry holds {MenuIndexCore.Canon(held) ?? "nothing readable"}, not {op.Expect}: the menu does not line up with the game's list",
                        new Dictionary<string, object> { ["level"] = op.Step, ["index"] = true });
                    return;
                }
                op.TypeOk = true;
            }
            if (entry.Item3)
            {
                CloseMenu(op);
                Finish(false, $"'{shown}' is greyed out", new Dictionary<string, object> { ["level"] = op.Step, ["disabled"] = true });
                return;
            }
            // Each entry is hovered first and clicked on the next advance, 0.4 s later.
            if (op.Hovered != want)
            {
                op.Hovered = want;
                op.Log.Add($"hover '{shown}': " + NegoUi.HoverCenter(entry.Item2));
                op.Due = Time.realtimeSinceStartup + 0.4f;
                return;
            }
            op.Log.Add($"click '{shown}': " + NegoUi.ClickCenter(entry.Item2));
            // The clicked element is kept for a possible click-again at the next level.
            op.StepEl = entry.Item2;
            op.Step++;
            op.Tries = 0;
            op.Due = Time.realtimeSinceStartup + 0.8f;
            if (op.Step >= op.Path.Length) op.Phase = 2;
            return;
        }
        // Loan forms are scrolled to the top once, 0.5 s before the rows are compared.
        if (op.Loan && !op.AtTop)
        {
            op.AtTop = true;
            ScrollToTop(tool);
            op.Due = Time.realtimeSinceStartup + 0.5f;
            return;
        }
        var rows = Rows(tool);
        var before = op.Before.GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count());
        var added = new List<Row>();
        foreach (var r in rows)
        {
            var sig = Sig(r);
            if (before.TryGetValue(sig, out var n) && n > 0) before[sig] = n - 1;
            else added.Add(r);
        }
        // On loan forms, a new section heading counts as success when every new row is a heading
        // text or an empty choice row.
        if (op.Loan)
        {
            var newHeads = LoanHeads(tool).Except(op.HeadsBefore).ToList();
            if (newHeads.Count > 0
                && added.All(r => OfferUiText.LoanSectionKey(r.Label) != null || r.Kind == "choice" && r.Value.Length == 0))
            {
                Finish(true, "added section " + newHeads[0],
                    new Dictionary<string, object> { ["section"] = newHeads[0], ["count"] = 0 });
                return;
            }
        }
        if (added.Count == 0)
        {
            if (++op.Tries < 4)
            {
                op.Due = Time.realtimeSinceStartup + 0.8f;
                return;
            }
            var options = Options(NegoUi.MenuItems(tool));
            CloseMenu(op);
            Finish(false, "no row was added", new Dictionary<string, object> { ["level"] = op.Step, ["options"] = options });
            return;
        }
        // Position of the new row among rows with the same label, which is the nth that Find
        // needs.
        var nth = rows.Where(r => r.Label == added[0].Label).ToList().FindIndex(r => r.Index == added[0].Index);
        var info = RowInfo(added[0]);
        info["nth"] = nth;
        Finish(true, $"added '{added[0].Label}' {added[0].Target} {added[0].Value}".Trim(),
            new Dictionary<string, object> { ["row"] = info, ["count"] = added.Count });
    }

    static void AdvancePick(Op op)
    {
        // Phase 0 scrolls the row into view, phase 1 opens the dropdown, phase 2 clicks the option
        // and phase 3 checks it.
        var row = Find(op.Label, op.Nth, "", op.Guard);
        var drop = row.ChoiceDrop ?? row.Combo;
        if (!Enabled(drop))
        {
            Finish(false, $"row '{row.Label}' has no enabled dropdown");
            return;
        }
        if (op.Phase == 0)
        {
            Show(row.LabelEl);
            op.Phase = 1;
            op.Due = Time.realtimeSinceStartup + 0.2f;
            return;
        }
        if (op.Phase == 1)
        {
            op.Clicked = drop;
            NegoUi.ClickCenter(drop);
            op.Phase = 2;
            op.Due = Time.realtimeSinceStartup + 0.8f;
            return;
        }
        if (op.Phase == 2)
        {
            var items = NegoUi.MenuItems(row.LabelEl);
            var hit = items.FirstOrDefault(x => x.Item1 == op.Option);
            // Prefix matching is used only when no guard is set; guarded picks need the exact
            // text.
            if (hit.Item2 == null && op.Guard.Length == 0)
                hit = items.FirstOrDefault(x => NegoUi.OptionStarts(x.Item1, op.Option));
            if (hit.Item2 == null)
            {
                if (++op.Tries < 6)
                {
                    op.Due = Time.realtimeSinceStartup + 0.4f;
                    return;
                }
                var options = Options(items);
                CloseMenu(op);
                Finish(false, $"'{op.Option}' is not offered", new Dictionary<string, object> { ["options"] = options });
                return;
            }
            NegoUi.ClickCenter(hit.Item2);
            op.Phase = 3;
            op.Due = Time.realtimeSinceStartup + 0.8f;
            return;
        }
        // Rows with both a combobox and a dropdown show the choice in Target, and other rows in
        // Value.
        var shown = row.ChoiceDrop != null && row.Combo != null ? row.Target : row.Value;
        Finish(shown == op.Option || NegoUi.OptionStarts(shown, op.Option), $"'{row.Label}' now shows {shown}",
            new Dictionary<string, object> { ["row"] = RowInfo(row) });
    }

    static void AdvanceRemove(Op op, VisualElement tool)
    {
        // Phase 0 finds the row, settles on loan forms and keeps the icon; phase 1 clicks it 0.2 s
        // later.
        if (op.Phase == 0)
        {
            var row = Find(op.Label, op.Nth, "", op.Guard);
            if (row.DeleteIcon == null)
            {
                Finish(false, $"row '{row.Label}' has no delete icon");
                return;
            }
            if (Settle(op, row.LabelEl)) return;
            Show(row.LabelEl, op.Log);
            op.Clicked = row.DeleteIcon;
            op.Log.Add($"row {row.Rect} icon {UiTracker.Fmt(row.DeleteIcon.worldBound)} label {UiTracker.Fmt(row.LabelEl.worldBound)}");
            op.Phase = 1;
            op.Due = Time.realtimeSinceStartup + 0.2f;
            return;
        }
        if (op.Phase == 1)
        {
            op.Log.Add("icon now " + UiTracker.Fmt(op.Clicked.worldBound));
            op.Log.Add("click icon: " + NegoUi.ClickCenter(op.Clicked));
            op.Phase = 2;
            op.Due = Time.realtimeSinceStartup + 0.8f;
            return;
        }
        if (op.Loan && !op.AtTop)
        {
            op.AtTop = true;
            ScrollToTop(tool);
            op.Due = Time.realtimeSinceStartup + 0.5f;
            return;
        }
        var rows = Rows(tool);
        var now = rows.Count(r => r.Label == op.Label);
        var before = op.Before.Count(s => s.StartsWith(op.Label + "|", StringComparison.Ordinal));
        // Loan forms need fewer rows with the label than before; other forms need exactly one
        // fewer row in total.
        var gone = op.Loan ? now < before : rows.Count == op.Before.Count - 1;
        op.Log.Add($"rows with the label now {now} before {before} (try {op.Tries})");
        // The count is taken again up to three more times, 0.8 s apart.
        if (!gone && ++op.Tries < 4)
        {
            op.Due = Time.realtimeSinceStartup + 0.8f;
            return;
        }
        Finish(gone, gone ? $"removed '{op.Label}'" : $"'{op.Label}' is still there");
    }

    /// <summary>
    /// Falls back to d when the key is missing or not an integer.
    /// </summary>
    static int I(Dictionary<string, string> q, string k, int d) =>
        q.TryGetValue(k, out var s) && int.TryParse(s, out var v) ? v : d;

    static string S(Dictionary<string, string> q, string k) => q.TryGetValue(k, out var s) ? s : "";

    /// <summary>
    /// Each route runs its handler through Runner.RunOnMain with the limit 10000, and an unknown
    /// path gives a JSON error. The value for /offer/type is parsed with long.Parse.
    /// </summary>
    public static string Route(string path, Dictionary<string, string> q)
    {
        switch (path)
        {
            case "/offer/state":
                return Runner.RunOnMain(() => Json.Ok(State(S(q, "lite") == "1", S(q, "guard"))), 10000);
            case "/offer/type":
                return Runner.RunOnMain(() => Json.Ok(Type(S(q, "label"), I(q, "nth", 0), long.Parse(S(q, "value")),
                    S(q, "sell_guard"), S(q, "guard"))), 10000);
            case "/offer/step":
                return Runner.RunOnMain(() => Json.Ok(Step(S(q, "label"), I(q, "nth", 0), I(q, "delta", 1),
                    S(q, "sell_guard"), S(q, "guard"))), 10000);
            case "/offer/pick":
                return Runner.RunOnMain(() => Json.Ok(StartPick(S(q, "label"), I(q, "nth", 0), S(q, "option"), S(q, "guard"))), 10000);
            case "/offer/add":
                return Runner.RunOnMain(() => Json.Ok(StartAdd(S(q, "menu"), S(q, "path"), S(q, "guard"), S(q, "expect"))), 10000);
            case "/offer/remove":
                return Runner.RunOnMain(() => Json.Ok(StartRemove(S(q, "label"), I(q, "nth", 0), S(q, "guard"))), 10000);
            case "/offer/list":
                return Runner.RunOnMain(() => Json.Ok(StartList(S(q, "menu"), S(q, "guard"))), 10000);
            case "/offer/options":
                return Runner.RunOnMain(() => Json.Ok(StartOptions(S(q, "label"), I(q, "nth", 0), S(q, "guard"), S(q, "path"))), 10000);
            case "/offer/xpick":
                return Runner.RunOnMain(() => Json.Ok(StartXPick(S(q, "label"), I(q, "nth", 0), S(q, "path"), S(q, "guard"))), 10000);
            case "/offer/op":
                return Runner.RunOnMain(() => Json.Ok(OpState(S(q, "guard"))), 10000);
            default:
                return Json.Err("unknown route " + path);
        }
    }

    /// <summary>
    /// One form row, rebuilt on every Rows call; its element references hold only for the tree that
    /// was read.
    /// </summary>
    internal sealed class Row
    {
        /// <summary>
        /// Position in the top-to-bottom, left-to-right order, which "#n" in Find refers to.
        /// </summary>
        public int Index;
        /// <summary>
        /// LongField value of a money row, and null on other rows.
        /// </summary>
        public long? Raw;
        /// <summary>
        /// Uid of the person a fees exchange row is for, and 0 when none was found.
        /// </summary>
        public uint Person;
        public VisualElement LabelEl;
        public VisualElement Combo;
        public VisualElement ChoiceDrop;
        public VisualElement DeleteIcon;
        public VisualElement ExtraDrop;
        public LongField Field;
        public Button Minus;
        public Button Plus;
        public string Label = "";
        public string Value = "";
        public string Target = "";
        public string Section = "";
        public string Rect = "";
        /// <summary>
        /// Rows replaces this default with money, choice, flag or the loan flag kind.
        /// </summary>
        public string Kind = "text";
        public string PersonName = "";
        /// <summary>
        /// "negotiable" and "deadline" mark the two halves of a split whole-offer row.
        /// </summary>
        public string Setting = "";
    }

    /// <summary>
    /// Got turns true once a value has come in or the read has been given up.
    /// </summary>
    sealed class DirRead
    {
        public EditorIdentity Editor;
        public bool Got;
        public Bindings.ValueChangedCallback Cb;
        public string Value = "";
    }

    /// <summary>
    /// Equality compares all seven fields, so any counter, generation or key change means a
    /// different editor.
    /// </summary>
    readonly record struct EditorIdentity(nint Panel, int Shows, int Attaches, int Binds, int Generation, ulong Root, ulong Offer)
    {
        /// <summary>
        /// Example guard: "5:1A2B:3:1:2:FF:100". It is empty when the root or offer key is 0, so no
        /// non-empty guard can match such a form.
        /// </summary>
        public string Guard => Root != 0 && Offer != 0
            ? $"{Generation}:{Panel.ToInt64():X}:{Shows}:{Attaches}:{Binds}:{Root:X}:{Offer:X}"
            : "";
    }

    /// <summary>
    /// Frame is the frame of the Type call, and Tick writes no sooner than three frames after it.
    /// </summary>
    sealed class Pending { public string Label; public string SellGuard; public string Guard; public int Nth; public long Value; public int Frame; public EditorIdentity Editor; }

    /// <summary>
    /// State of one timed operation as AdvanceOp and the Advance methods step through it.
    /// </summary>
    sealed class Op
    {
        public int Nth;
        public int Step;
        /// <summary>
        /// Phase and Tries are the step's state, and most steps reset Tries when they move on. Due
        /// is a realtimeSinceStartup time.
        /// </summary>
        public int Phase;
        public int Tries;
        public float Due;
        public EditorIdentity Editor;
        public VisualElement Clicked;
        public VisualElement StepEl;
        public int TypeTries;
        public bool TypeOk;
        public bool Clicked2;
        public bool Loan;
        public bool BeforePending;
        public bool AtTop;
        public bool Settled;
        public Dictionary<string, object> Result;
        public string Kind = "";
        public string Menu = "";
        public string Label = "";
        public string Option = "";
        public string Guard = "";
        public string[] Path = Array.Empty<string>();
        public List<string> Before = new();
        public string Expect = "";
        public string Hovered = "";
        /// <summary>
        /// Seen holds the items of levels already passed, and Level holds the snapshot taken at the
        /// current hover.
        /// </summary>
        public HashSet<nint> Seen = new();
        public HashSet<nint> Level = new();
        public HashSet<string> HeadsBefore = new();
        public List<string> Log = new();
    }
}
