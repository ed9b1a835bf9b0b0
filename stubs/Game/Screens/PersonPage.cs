// Stands in for the game's person pages: PlayerReport for a player, NonPlayerReport for staff and
// managers. The page is bound to a node holding the person's PersonReference; its name, role and
// contract are shown, and FrameActions holds the page's actions button (a menu to talk, negotiate
// a contract or make an offer).
using FM.UI;
using SI.Bindable;
using SI.Core;
using StandIn.Native;
using UnityEngine.UIElements;

namespace StandIn.Screens;

public sealed class PersonPage : GameScreen
{
    public PersonData Person { get; }

    public PersonPage(PersonData person) { Person = person; }

    protected internal override void Build()
    {
        var p = Person;
        Key = NewNode("person-profile");
        Bindings.SetAt(Key, "Person", new ReferenceTypedValue(new PersonReference(p.Index)));
        Panel = NewPanel(p.IsPlayer ? "PlayerReport" : "NonPlayerReport", 60, 60, 1400, 900);

        var head = new BindingRoot { name = "person-header", Path = "Person" }.At(20, 16, 1000, 0);
        head.Add(Ui.Text("PlayerName", p.Name, 0, 28));
        var club = Game.ClubOf(p);
        head.Add(Ui.Text("person-role", p.Role + (club != null ? " · " + club.Name : " · Free Agent"), 0, 16).Gap(top: 4));
        if (p.Contract != null)
            head.Add(Ui.Text("person-contract", $"{Ui.Money(p.Contract.Wage)} p/w until {Ui.Date(p.Contract.End)}").Gap(top: 4));
        Panel.Add(head);

        var actions = Ui.Row("FrameActions", 40).At(20, 130, 0, 0);
        SIButton menu = null;
        menu = Ui.Button("actions-button", "Actions", () => Game.Menus.Open(menu, Actions()), 110);
        actions.Add(menu);
        Panel.Add(actions);

        var details = Ui.Box("person-details").At(20, 190, 600, 0);
        foreach (var (name, value) in p.Attributes.Concat(p.Personality).Take(12))
            details.Add(Ui.Row("attribute-row", 24).With(Ui.Text("attribute-name", name, 220), Ui.Text("attribute-value", value.ToString())));
        Panel.Add(details);
    }

    List<MenuEntry> Actions()
    {
        var p = Person;
        var list = new List<MenuEntry> { new("Talk", () => Game.Open(new ConversationCard(p))) };
        bool ours = p.Club == Game.HumanClub?.Key;
        if (p.IsPlayer && ours) list.Add(new("Offer New Contract", () => Game.Open(new Negotiation(p))));
        if (p.IsPlayer && !ours && Game.ClubOf(p) != null) list.Add(new("Make Transfer Offer", () => Game.Open(new TransferOffer(p, buying: true))));
        return list;
    }
}

public static class ElementExtensions
{
    /// Adds the children in order; returns the element.
    public static T With<T>(this T e, params VisualElement[] children) where T : VisualElement
    {
        foreach (var c in children) e.Add(c);
        return e;
    }
}
