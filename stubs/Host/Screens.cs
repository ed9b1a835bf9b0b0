// The stand-in game's screens (stubs/Game/Screens) in the main UI document, and the game actions
// the player takes on them: "show portal|prefs|player <uid>|staff <uid>|card <uid>|nego <uid>|offer
// buy|sell|loan <uid>" opens a screen over the portal, "close" closes it, "click <name or caption>"
// clicks a button on it. The portal is shown on the first frame after the plugin loaded, as the
// career's first screen after a save loads.
using StandIn.Screens;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm.Host;

public sealed partial class GameHost
{
    public GameScreens Screens { get; private set; }

    partial void SetUpScreens()
    {
        GameInput.SetUp();
        var doc = Resources.FindObjectsOfTypeAll<UIDocument>().First(d => d.gameObject?.name == "MainUIDocument");
        Screens = new GameScreens(doc.rootVisualElement, Game.Data);
        AfterFrame(Screens.ShowPortal);
        Commands["show"] = (h, a) => h.ShowCommand(a);
        Commands["close"] = (h, _) => h.Screens.Close() ? "closed" : "nothing open";
        Commands["click"] = (h, a) => h.Screens.Click(string.Join(' ', a));
    }

    string ShowCommand(string[] a)
    {
        const string use = "show portal | prefs | player <uid> | staff <uid> | card <uid> | nego <uid> | offer buy|sell|loan <uid>";
        if (a.Length == 0) return use;
        if (a[0] == "portal") { Screens.ShowPortal(); return "shown PortalScreen"; }
        if (a[0] == "prefs") return "shown " + Screens.Open(new Preferences()).Panel.PanelID.name;
        bool offer = a[0] == "offer";
        if (a.Length < (offer ? 3 : 2) || !uint.TryParse(a[^1], out var uid) || Game.Data.Person(uid) is not { } p) return use;
        GameScreen s = a[0] switch
        {
            "player" when p.IsPlayer => new PersonPage(p),
            "staff" when !p.IsPlayer => new PersonPage(p),
            "card" => new ConversationCard(p),
            "nego" when p.IsPlayer => new Negotiation(p),
            "offer" when p.IsPlayer && a[1] is "buy" or "sell" or "loan" => new TransferOffer(p, buying: a[1] != "sell", loan: a[1] == "loan"),
            _ => null,
        };
        if (s == null) return use;
        Screens.Open(s);
        return $"shown {s.Panel.PanelID.name} for {p.Name}";
    }
}
