// Stands in for the game's person pages: PlayerReport for a player, NonPlayerReport for staff and
// managers. The page is bound to a node holding the person's PersonReference; its name, role and
// contract are shown (and another club's player's interest in joining), and FrameActions holds the page's actions button (a menu to talk, negotiate
// a contract or make an offer). The page's content is cloned from its template, a tree asset named
// after the page, as the game builds its pages. PersonFields: the properties a person reference
// declares (its interop view of the person's row), where the game keeps their values, and a
// person's reference.
using FM.UI;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using SI.Core;
using SI.Interop;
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
        Bindings.SetAt(Key, "Person", new ReferenceTypedValue(PersonFields.Of(p)));
        string id = p.IsPlayer ? "PlayerReport" : "NonPlayerReport";
        Panel = NewPanel(id, 60, 60, 1400, 900);

        var head = new BindingRoot { name = "person-header", Path = "Person" }.At(20, 16, 1000, 0);
        head.Add(Ui.Text("PlayerName", p.Name, 0, 28));
        var club = Game.ClubOf(p);
        head.Add(Ui.Text("person-role", p.Role + (club != null ? " · " + club.Name : " · Free Agent"), 0, 16).Gap(top: 4));
        if (p.Contract != null)
            head.Add(Ui.Text("person-contract", $"{Ui.Money(p.Contract.Wage)} p/w until {Ui.Date(p.Contract.End)}").Gap(top: 4));
        // Another club's player: his interest in joining the manager's club, as the game works it out.
        if (GameCode.InterestText(p) is { } interest) head.Add(Ui.Text("person-interest", interest).Gap(top: 4));

        var actions = Ui.Row("FrameActions", 40).At(20, 130, 0, 0);
        SIButton menu = null;
        menu = Ui.Button("actions-button", "Actions", () => Game.Menus.Open(menu, Actions()), 110);
        actions.Add(menu);

        var details = Ui.Box("person-details").At(20, 190, 600, 0);
        foreach (var (name, value) in p.Attributes.Concat(p.Personality).Take(12))
            details.Add(Ui.Row("attribute-row", 24).With(Ui.Text("attribute-name", name, 220), Ui.Text("attribute-value", value.ToString())));

        var template = new VisualTreeAsset(id, root => root.With(head, actions, details));
        template.CloneTree(Panel);
        UnityEngine.Object.Destroy(template);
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

public static class PersonFields
{
    static uint _uid, _morale, _isPlayer;

    /// Declared once, when the game starts (GameScreens), as its types carry them.
    public static void Declare()
    {
        if (_uid != 0) return;
        _uid = InteropReference.Declare(typeof(PersonReference), "UID", "unique id", new PropertyValueType(ValueKind.Numeric, typeof(int)));
        _morale = InteropReference.Declare(typeof(PersonReference), "Morale", "morale", new PropertyValueType(ValueKind.Numeric, typeof(int)));
        _isPlayer = InteropReference.Declare(typeof(PersonReference), "IsPlayer", "is a player", new PropertyValueType(ValueKind.Boolean, typeof(bool)));
    }

    /// A reference to the person's row; its uid and morale are where the game keeps them (KeptAt).
    public static PersonReference Of(PersonData p)
    {
        Declare();
        var r = new PersonReference(p.Index);
        r.SetProperty(_isPlayer, new BooleanTypedValue(p.IsPlayer));
        return r;
    }

    static PersonData At(int index) => GameImage.Current?.Data.People.FirstOrDefault(x => x.Index == index);

    /// The address of the person part of the person at a row, as GameImage lays it out; 0 for none.
    public static long PersonAt(int index) => At(index) is { } p ? GameImage.Current.PersonOf(p.Uid) : 0;

    /// Where the game keeps a declared value of the person at a row: the uid in the person part,
    /// a player's morale in the player object, as GameImage lays them out.
    public static (long At, int Size) KeptAt(int index, uint id)
    {
        var p = At(index);
        if (p == null || id == 0) return default;
        if (id == _uid) return (GameImage.Current.PersonOf(p.Uid) + GameImage.P_UID, 4);
        return id == _morale && p.IsPlayer ? (GameImage.Current.ObjectOf(p.Uid) + GameImage.O_MORALE, 1) : default;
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
