// The game's own dialogue card: reads the NPC's line, the header labels and the
// option buttons, and picks an option button by button. Cards replace one
// another, so we always use the freshest one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.UIElements;

namespace FmLlm;

internal static class ConvoUi
{
    // What was last picked on the native card, and by whom.
    internal static string LastPickedText;
    internal static string LastPickedBy;      // "player" (they clicked) | "plugin" (we did)
    internal static string LastPickedGroup = "";  // the option's section
    /// <summary>
    /// At -100, any "picked within 3s" test is false until a real pick is recorded.
    /// </summary>
    internal static float LastPickedAt = -100f;

    // An option button on the open card.
    internal sealed class Opt
    {
        public int Index;
        public string Text;
        public bool Exit;
        public Button Btn;
        public string Rect;
        public string Group = "";
    }
    // Options seen on the open card, by button pointer. Refreshed while the
    // card is open, so a returning conversation re-reads the CURRENT ones.
    private static Dictionary<nint, Opt> _seen = new();
    static nint _lastPickedCard;

    // After a pick, the NPC's reply is awaited: the card, the person's uid, the
    // chat context, the line before the pick, when to look, the deadline, and
    // the picked topic and its group for the event.
    static (string CardId, uint Uid, string Context, string PrevLine, float ConfirmAt, float Deadline,
        string Topic, string Group)? _pendingReply;

    // The card the chat was last attached to (Zero when no card is open).
    static nint _attachedCard = IntPtr.Zero;
    // A card only becomes the context once it has stayed current: the player
    // ESCAPES a card to pass time, and the game leaves that card's panel up
    // for a moment. _cardSeenAt is when the live card first appeared; the
    // attach waits out the grace.
    static float _cardSeenAt = -1f;
    // When the card goes, _noCardSince marks the first empty tick. The close
    // message waits ~1.5s so a quick reopen doesn't read as "closed".
    static float _noCardSince = -1f;
    static bool _cardClosedTold;
    static float _rootCheckAt;

    /// Strips rich-text tags and zero-width spaces from a label's text.
    public static string Clean(string t)
        => string.IsNullOrEmpty(t)
            ? ""
            : Regex.Replace(t, @"<[^>]+>", "").Replace("\u200B", "").Trim();

    static bool IsCardId(string id) =>
        id.Contains("DynamicCard") || id.Contains("SpeakTo") || id.Contains("Conversation")
        || id.Contains("Meeting") || id.Contains("TeamTalk");

    public static UiTracker.SiPanel ActiveCard()
        => UiTracker.SiPanels.Values
            .Where(r => IsCardId(r.Id))
            .Where(r =>
            {
                // Any exception while reading the element counts as not shown.
                try { return r.El.panel != null && UiTracker.Shown(r.El); }
                catch { return false; }
            })
            .OrderByDescending(r => r.LastT)
            .FirstOrDefault();

    /// Visual (rendered) descendants, depth first, capped at max elements.
    static IEnumerable<VisualElement> Descendants(VisualElement root, int max = 30000)
    {
        var stack = new Stack<VisualElement>();
        stack.Push(root);
        int n = 0;
        // n++ < max caps how many elements are yielded. Children are pushed last-to-first so they
        // pop in panel order: with children A and B, B is pushed first and A comes out first.
        while (stack.Count > 0 && n++ < max)
        {
            var el = stack.Pop();
            yield return el;
            for (int i = (int)el.hierarchy.childCount - 1; i >= 0; i--)
                stack.Push(el.hierarchy.ElementAt(i));
        }
    }

    static bool Visible(VisualElement el)
    {
        // The 1-pixel minimum drops elements that are collapsed to nothing.
        try { var q = el.worldBound; return q.width > 1 && q.height > 1 && UiTracker.Shown(el); }
        catch { return false; }
    }

    /// The first visible text under this element — used to turn a clicked option
    /// (button/container/label) back into its text.
    static string FirstText(VisualElement root)
    {
        foreach (var el in Descendants(root, 400))
            if (UiTracker.TypeName(el) == "SIText")
            {
                var s = Clean(el.TryCast<TextElement>()?.text);
                if (s.Length > 0) return s;
            }
        return "";
    }

    /// Options on the open conversation card: every innermost "ActionButton" that
    /// has a "text" label and a button, in panel order, index 0..N-1, under the
    /// latest "GroupTitle". The exit sits beside them marked "IsExitButton".
    public static List<Opt> Options(VisualElement card)
    {
        var o = new List<Opt>();
        string currentGroup = "";

        foreach (var row in Descendants(card))
        {
            var name = row.name ?? "";
            // A group title applies to every later button until the next title. Buttons before any
            // title get "".
            if (name == "GroupTitle" && Visible(row))
                currentGroup = Clean(row.TryCast<TextElement>()?.text);
            else if (name.Contains("ActionButton") && Visible(row))
            {
                // A row that holds further ActionButtons is only a container.
                bool nested = false;
                string label = "";
                foreach (var el in Descendants(row, 200))
                {
                    // Descendants yields the root itself first.
                    if (el.Pointer == row.Pointer)
                        continue;
                    if ((el.name ?? "").Contains("ActionButton"))
                    {
                        nested = true;
                        break;
                    }
                    if (label.Length == 0 && el.name == "text" && UiTracker.TypeName(el) == "SIText")
                        label = Clean(el.TryCast<TextElement>()?.text);
                }
                if (nested || label.Length == 0)
                    continue;

                Button btn = null;
                foreach (var el in Descendants(row, 60))
                {
                    // The row itself can be the Button, because the walk starts at the row.
                    btn = el.TryCast<Button>();
                    if (btn != null) break;
                }
                if (btn != null)
                    o.Add(new Opt { Index = o.Count, Text = label, Group = currentGroup,
                                    Btn = btn, Rect = UiTracker.Fmt(row.worldBound) });
            }
        }

        // The exit button: its clickable owner is the parent of the
        // IsExitButton element.
        foreach (var row in Descendants(card))
        {
            // Exit buttons are added after all the action options, so they take the highest
            // indices.
            if (row.name != "IsExitButton" || !Visible(row))
                continue;
            var exitBtn = row.parent?.TryCast<Button>();
            if (exitBtn != null)
                o.Add(new Opt { Index = o.Count, Text = FirstText(exitBtn), Exit = true,
                                Btn = exitBtn, Rect = UiTracker.Fmt(exitBtn.worldBound) });
        }
        return o;
    }

    /// The visible text labels on the card, in panel order.
    public static List<object> Texts(VisualElement card, int max)
    {
        var l = new List<object>();
        foreach (var el in Descendants(card))
        {
            if (UiTracker.TypeName(el) != "SIText" || !Visible(el)) continue;
            var s = Clean(el.TryCast<TextElement>()?.text);
            if (s.Length == 0) continue;
            l.Add(new Dictionary<string, object>
            {
                ["text"] = s, ["name"] = el.name ?? "",
                ["parent"] = el.parent?.name ?? "",
                ["class"] = UiTracker.Classes(el), ["rect"] = UiTracker.Fmt(el.worldBound),
            });
            if (l.Count >= max) break;
        }
        return l;
    }

    /// What the NPC is actually saying: the visible "text" SIText styled
    /// "body-md" and "global-text-primary".
    public static string NpcLine(VisualElement card)
    {
        foreach (var el in Descendants(card))
        {
            if (el.name != "text" || UiTracker.TypeName(el) != "SIText" || !Visible(el))
                continue;
            var role = UiTracker.Classes(el);
            if (!role.Contains("body-md") || !role.Contains("global-text-primary"))
                continue;
            var cleaned = Clean(el.TryCast<TextElement>()?.text);
            if (cleaned.Length > 0)
                return cleaned;
        }
        return "";
    }

    /// The body-language note appended to the NPC's line, in the chat language.
    internal static string BodyNote(string body)
        => Lang.T($"（肢体语言：{body}）", $" (body language: {body})", $" (몸짓: {body})");

    /// The header labels on the card: the body language sits under a
    /// "TextColourSetter", the personality under "Personality".
    /// Returns (bodyLanguage, personality).
    public static (string, string) Header(VisualElement card)
    {
        string body = "", per = "";
        foreach (var el in Descendants(card))
        {
            if (UiTracker.TypeName(el) != "SIText" || !Visible(el))
                continue;
            string p = el.parent?.name ?? "";
            string s = Clean(el.TryCast<TextElement>()?.text);
            // In both cases the first matching label wins.
            if (body.Length == 0 && p == "TextColourSetter") body = s;
            // Skips the section's own title word in each of the three languages, so only the value
            // is taken.
            if (per.Length == 0 && p == "Personality" && s != "个性" && s != "성격"
                && !s.Equals("Personality", StringComparison.OrdinalIgnoreCase))
                per = s;
        }
        return (body, per);
    }

    /// Picks an option on the open native conversation card by index. Returns
    /// what happened, as a message.
    public static string Choose(int index)
    {
        var card = ActiveCard();
        if (card == null) return "no conversation card shown";
        var opts = Options(card.El);
        if (index < 0 || index >= opts.Count)
            return $"no option {index} (have {opts.Count})";
        var o = opts[index];
        // Recorded before the click, so OnNativePick, if reached within 3s on this card, treats
        // the pick as the plugin's.
        Remember(card.El.Pointer, o.Text, o.Group, "plugin");
        // Invoke the button's clickable as the game does on a click.
        o.Btn.clickable?.Invoke(null);
        return $"chose [{index}] {o.Text}";
    }

    static void Remember(nint card, string text, string group, string by)
    {
        _lastPickedCard = card;
        LastPickedText = text;
        LastPickedGroup = group ?? "";
        LastPickedBy = by;
        LastPickedAt = UnityEngine.Time.realtimeSinceStartup;
    }

    /// Called when an option on the native card was picked: records the player's
    /// pick, mirrors it into the chat and starts waiting for the NPC's reply.
    public static void OnNativePick(bool exit, VisualElement ownerBtn)
    {
        // Cleared first, so every early return below leaves nothing pending.
        _pendingReply = null;
        var card = ActiveCard();
        if (card == null) return;
        nint cardPtr = card.El.Pointer;

        // A plugin pick on this same card in the last 3s stays recorded as the plugin's, so the
        // player branch does not overwrite it.
        bool pluginJustPicked = _lastPickedCard == cardPtr && LastPickedBy == "plugin"
            && UnityEngine.Time.realtimeSinceStartup - LastPickedAt < 3f;
        if (!pluginJustPicked && ownerBtn != null)
        {
            string own = "";
            foreach (var el in Descendants(ownerBtn, 200))
                if (el.name == "text" && UiTracker.TypeName(el) == "SIText")
                {
                    own = Clean(el.TryCast<TextElement>()?.text);
                    break;
                }
            if (own.Length == 0)
                own = FirstText(ownerBtn);
            if (own.Length > 0)
            {
                // The current options come first. _seen holds the last refresh and covers a card
                // whose options already changed after the click. If the same text appears twice,
                // the first match wins.
                var match = Options(card.El).FirstOrDefault(o => o.Text == own)
                    ?? _seen.Values.FirstOrDefault(o => o.Text == own);
                Remember(cardPtr, own, match?.Group ?? "", "player");
            }
        }

        // The player's pick is remembered above even when the chat is hidden or the guard refuses.
        // Only the mirroring and the reply wait are skipped.
        if (!ChatPanel.ShownNow()) return;
        uint uid = CardPerson(card).Uid;
        if (!IdentityGuard.CanMirrorNative(true, uid, ChatPanel.ContextUid)) return;

        // Unless the last pick was on this card within 3s, the chat shows that the line could not
        // be recognised.
        bool known = _lastPickedCard == cardPtr
            && UnityEngine.Time.realtimeSinceStartup - LastPickedAt < 3f;
        if (exit)
        {
            ChatPanel.Say("系统", Lang.T("（结束了原生对话）", "(The game conversation ended)"));
            return;
        }
        string who = known && LastPickedBy == "plugin" ? "我（插件代选原生选项" : "我（原生选项";
        if (known && LastPickedGroup.Length > 0)
            who += "·" + LastPickedGroup;
        ChatPanel.Say(who + "）", known ? LastPickedText : Lang.T("（没认出是哪一句）", "(could not tell which line)"));

        // Topic is set only for player picks, so plugin picks and unrecognised picks never queue
        // the native event.
        bool byPlayer = known && LastPickedBy == "player";
        float now = UnityEngine.Time.realtimeSinceStartup;
        // The first look is 1.5s after the pick and the deadline is 4s after it.
        _pendingReply = (card.Id, uid, ChatPanel.NativeReplyContext, NpcLine(card.El), now + 1.5f, now + 4f,
            byPlayer ? LastPickedText : null, byPlayer ? LastPickedGroup : null);
    }

    static (ulong Root, int PersonIndex, uint Uid) CardPerson(UiTracker.SiPanel card)
    {
        ulong root = CardRoot(card);
        // No root gives person index -1 and uid 0.
        if (root == 0) return (0, -1, 0);
        var (pi, uid) = CardPersonOf(root);
        return (root, pi, uid);
    }

    static ulong CardRoot(UiTracker.SiPanel card)
    {
        var keys = UiTracker.BindKeysUnder(card.El, 2);
        if (keys.Count <= 0) return 0;
        return BindingProbe.AncestorWithChild(keys[0].Item1, "Player", 8);
    }

    static (int, uint) CardPersonOf(ulong root)
    {
        int pi = BindingProbe.PersonIndexUnder(root, out string _);
        // A negative person index maps to uid 0.
        return (pi, pi >= 0 ? GameData.UidFromPersonIndex(pi) : 0u);
    }

    /// Attaches the chat to a card once it has stayed open past a short grace.
    static void MaybeAttach(UiTracker.SiPanel card)
    {
        var pointer = card.El.Pointer;
        if (pointer == _attachedCard) return;
        // The first sighting only stamps the time. Attaching happens on a later tick, once 0.8s
        // have passed.
        if (_cardSeenAt < 0) { _cardSeenAt = UnityEngine.Time.realtimeSinceStartup; return; }
        if (UnityEngine.Time.realtimeSinceStartup - _cardSeenAt < 0.8f) return;   // escaped from
        // Set before the try, so a failed read or a missing name is not retried for this card
        // while it stays current.
        _attachedCard = card.El.Pointer;
        _cardSeenAt = -1;
        try
        {
            var person = CardPerson(card);
            ulong root = person.Root;
            int idx = person.PersonIndex;
            uint uid = person.Uid;
            if (root == 0) return;
            string name = "";
            var p = uid != 0 ? GameData.Player(uid, idx) : null;
            if (p != null)
            {
                name = (string)p["common_name"];
                if (string.IsNullOrEmpty(name)) name = $"{p["first_name"]} {p["last_name"]}".Trim();
            }
            // No player record: take the name from the card when its second
            // visible label says it is a player.
            if (string.IsNullOrEmpty(name))
            {
                // Only the first three visible labels are read; the first becomes the name when
                // the second is the word for player.
                var two = Texts(card.El, 3).Select(t => (string)((Dictionary<string, object>)t)["text"]).ToList();
                if (two.Count >= 2 && (two[1] == "球员"
                    || two[1] == "선수"
                    || two[1].Equals("Player", StringComparison.OrdinalIgnoreCase)))
                    name = two[0];
            }
            if (string.IsNullOrEmpty(name)) return;
            var hdr = Header(card.El);
            string body = hdr.Item1;
            string line = NpcLine(card.El);
            // The body note is added only when there is a line to attach it to.
            line = line.Length == 0 ? "" : body.Length > 0 ? line + BodyNote(body) : line;
            ChatPanel.AttachToCard(name, root, line, uid);
        }   // the card can vanish between reading and attaching
        catch (Exception ex) { Plugin.L.LogWarning($"Attach to card: {ex.Message}"); }
    }

    /// Tells the chat when the card's binding root has moved to another root.
    static void CheckCardRoot(UiTracker.SiPanel card, bool force = false)
    {
        float now = UnityEngine.Time.realtimeSinceStartup;
        // Runs at most every 0.3s unless forced.
        if (!force && now < _rootCheckAt) return;
        _rootCheckAt = now + 0.3f;
        try
        {
            ulong root = CardRoot(card);
            // A root of 0 means no binding was found. A root equal to the chat's key means nothing
            // moved.
            if (root == 0 || root == ChatPanel.ContextKey) return;   // unchanged
            var o = CardPersonOf(root);
            int pi = o.Item1;
            uint uid = o.Item2;
            ChatPanel.CardRootSeen(root, pi, uid);
        }
        catch (Exception ex) { Plugin.L.LogWarning($"Card re-root check: {ex.Message}"); }
    }

    /// Run each frame: notice cards, remember buttons, and fold the NPC's reply
    /// into the open chat.
    public static void Tick()
    {
        var card = ActiveCard();
        float now = UnityEngine.Time.realtimeSinceStartup;

        // A pending reply survives a tick with no card, since that test needs a card. It is
        // dropped only at the deadline, on a lost context, or when a different card id is open.
        if (_pendingReply is { } stale
            && (now >= stale.Deadline
                || !ChatPanel.CanReceiveNativeReply(stale.Context)
                || card != null && card.Id != stale.CardId))
            _pendingReply = null;

        if (card == null)
        {
            // These are reset so a reopened card starts a fresh 0.8s grace and attaches again.
            _attachedCard = System.IntPtr.Zero;
            _cardSeenAt = -1;
            // The first empty tick only stamps the time. If the card went at t=20 and none is
            // back, the close is told once, after 21.5.
            if (_noCardSince < 0) { _noCardSince = now; return; }
            if (!_cardClosedTold && now - _noCardSince > 1.5f)
            {
                _cardClosedTold = true;
                ChatPanel.CardClosed();
            }
            return;
        }
        // A card is back, so the next absence is told again.
        _noCardSince = -1;
        _cardClosedTold = false;

        if (Plugin.AutoAttach.Value)
            MaybeAttach(card);

        if (ChatPanel.BoundToCard)
            CheckCardRoot(card);

        // Walking the card's whole tree is costly, so the options are re-read
        // every 10 frames.
        if (UnityEngine.Time.frameCount % 10 == 0)
        {
            var map = new Dictionary<nint, Opt>();
            foreach (var o in Options(card.El))
                map[o.Btn.Pointer] = o;
            // An empty read leaves the previous map in place, so the fallback lookup in
            // OnNativePick still has something to match.
            if (map.Count > 0) _seen = map;
        }

        if (_pendingReply is not { } pending || now < pending.ConfirmAt) return;

        uint uid = CardPerson(card).Uid;
        // && binds tighter than ||. An unknown uid of 0 keeps waiting; only a known uid for a
        // different person, or a context that can no longer take the reply, drops it.
        if (uid != 0 && uid != pending.Uid || !ChatPanel.CanReceiveNativeReply(pending.Context))
        {
            _pendingReply = null;
            return;
        }

        // With no uid the line is treated as empty, so an unidentified card never supplies the
        // reply and the wait runs on to the deadline.
        string said = uid != 0 ? NpcLine(card.El) : "";
        if (said.Length == 0 || said == pending.PrevLine)
        {
            // No new line yet: look again shortly, until the deadline.
            pending.ConfirmAt = now + 0.15f;
            // The tuple pattern above gives a copy, so the pushed-back ConfirmAt only takes effect
            // once the copy is stored again here.
            _pendingReply = pending;
            return;
        }

        _pendingReply = null;
        string body = Header(card.El).Item1;
        ChatPanel.Say("对方（原生回应）", body.Length > 0 ? said + BodyNote(body) : said);

        // The player picked this with a native topic: publish the topic and
        // the NPC's answer to it as an event.
        if (pending.Topic != null)
        {
            // Forced past the 0.3s throttle so the chat follows the card's current root before the
            // event is queued.
            if (ChatPanel.BoundToCard)
                CheckCardRoot(card, true);

            ChatPanel.QueueEvent("native", pending.Topic, new Dictionary<string, object>
            {
                ["group"] = pending.Group ?? "",
                ["reply"] = said,
                ["body"] = body,
                ["sourceCard"] = new Dictionary<string, object>
                {
                    ["card"]        = card.Id,
                    ["npcLine"]     = said,
                    ["texts"]       = Texts(card.El, 60),
                },
            });
        }
    }

    /// Everything on the open card: the header, the NPC's line, the options and
    /// the visible texts.
    public static Dictionary<string, object> State(bool includePlayer = false)
    {
        var card = ActiveCard();
        if (card == null) return new Dictionary<string, object> { ["card"] = null };
        var hdr = Header(card.El);
        string body = hdr.Item1, per = hdr.Item2;
        // The index the bridge clicks by is the option's POSITION IN THIS LIST.
        var result = new Dictionary<string, object>
        {
            ["card"] = card.Id,
            ["npcLine"] = NpcLine(card.El),
            ["bodyLanguage"] = body,
            ["personality"] = per,
            ["options"] = Options(card.El)
                .Select(o => (object)new Dictionary<string, object>
                    { ["i"] = o.Index, ["group"] = o.Group, ["text"] = o.Text, ["exit"] = o.Exit, ["rect"] = o.Rect }).ToList(),
            ["texts"] = Texts(card.El, 60),
        };
        if (includePlayer) result["playerUid"] = CardPerson(card).Uid;
        return result;
    }
}
