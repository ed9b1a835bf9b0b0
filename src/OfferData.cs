using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

// What the bound nodes say: the offer's kind and its parties. A partial read yields nothing (the header
// guard's standard) — "there is no club" is a read, nil is not.
internal static class OfferData
{
    private static readonly Regex Link = new(@"<link=""([^""]*)"">(.*?)</link>", RegexOptions.Singleline);

    private static string Tag(UiTracker.SiPanel tool) => OfferUi.Guard(tool) + ":" + GameData.Generation;
    private static string KindTag(UiTracker.SiPanel tool) => Tag(tool) + ":" + (Time.frameCount / 60);

    internal static string Name(string v) => ConvoUi.Clean(Link.Replace(v ?? "", "$2").Replace("\u0001", "").Replace("\u0002", "")).Trim();

    // "loan" | "transfer" from TransferOfferType: 3 is a loan, 1 and 2 are a transfer.
    public static string Kind(UiTracker.SiPanel tool)
    {
        var (ok, raw) = OneShot.Get("offertype", OfferUi.OfferNode(OfferUi.RootKey(tool)),
            "TransferOfferType", KindTag(tool));
        return !ok || !int.TryParse((raw ?? "").Trim(), out int t) ? null
            : t == 3 ? "loan" : (t == 1 || t == 2) ? "transfer" : null;
    }

    public static bool LoanElements(VisualElement root)
    {
        try { return NegoUi.Descendants(root, 60000).Any(d => d.name == "loan-offer-contents" && d.worldBound.width > 10 && d.worldBound.height > 10 && NegoUi.Visible(d)); }
        catch { return false; }
    }

    // The one structure reading: null when the node will not say, with its own gate.
    public static (string kind, bool struct_) KindChecked(UiTracker.SiPanel tool)
    {
        var kind = Kind(tool);
        if (kind == null) return (null, false);
        bool m = kind == "loan" == LoanElements(tool.El);
        DataGate.Set("offertype", m ? DataGate.St.Confirmed : DataGate.St.Pending, m ? "" : "element names don't show it yet", GameData.Generation);
        return (kind, m);
    }

    // Our side, the seller, the player, which side is ours: canon `.ClubName` on the three candidates
    // (buyer, seller, human). Ambiguity and nil on any read refuse the line.
    // -> (our_club, player_name, confirmed).
    public static (string, string, bool) Header(UiTracker.SiPanel tool)
    {
        ulong root = OfferUi.RootKey(tool);
        string tag = Tag(tool);
        const string bufA = "offerhead.buyer", selA = "offerhead.seller", humA = "offerhead.human",
                     mineA = "offerhead.club", playerA = "offerhead.player";
        bool? buying = OfferUi.HumanIsBuying(tool);
        if (root == 0 || buying == null) return ("", "", false);
        var (okB, rawB) = OneShot.Get(bufA, root, "BuyingClub", tag);
        var (okS, rawS) = OneShot.Get(selA, root, "SellingClub", tag);
        var (okH, rawH) = OneShot.Get(humA, root, "Human.Club", tag);
        var (okC, rawC) = OneShot.Get(mineA, root, (bool)buying ? "SellingClub.Name" : "BuyingClub.Name", tag);
        var (okP, rawP) = OneShot.Get(playerA, root, "Player.Name", tag);
        if (!(okB && okS && okH && okC && okP)) return ("", "", false);
        int b = OneShot.Index(rawB), s = OneShot.Index(rawS), h = OneShot.Index(rawH);
        string club = OneShot.Plain(rawC) ? Name(rawC) : "";
        string name = OneShot.Plain(rawP) ? Name(rawP) : "";
        bool ok = b >= 0 && s >= 0 && h >= 0 && b != s
            && (((bool)buying ? b : s) == h) && club.Length > 0 && name.Length > 0;
        DataGate.Set("offerhead", ok ? DataGate.St.Confirmed : DataGate.St.Mismatch,
            ok ? "" : SidesWhy(b, s, h, buying, club, name), GameData.Generation);
        return (club, name, ok);
    }

    private static string SidesWhy(int b, int s, int h, bool? buying, string club, string name) =>
        "sides don't fit: buyer " + (b >= 0 ? "read" : "unread") + ", seller " + (s >= 0 ? "read" : "unread") +
        ", ours " + (h >= 0 ? "read" : "unread") + ", ours is " +
        (h >= 0 && h == b ? "the buyer" : h >= 0 && h == s ? "the seller" : "neither") +
        ", buying " + buying + ", club " + (club.Length > 0 ? "read" : "unread") +
        ", player " + (name.Length > 0 ? "read" : "unread");
}
