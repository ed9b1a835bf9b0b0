// Stands in for the game's screen manager: the portal screen it shows once a save is loaded, and
// the screens it opens over it one at a time (person pages, conversation cards, the contract
// negotiation table, the transfer offer form), each an SI panel made, added to the main UI
// document, bound to its own node of the binding graph and shown, as the game does; closing one
// takes its panel and its node away. The portal's Continue moves the game on a day and lists the news.
using SI.Bindable;
using SI.Core;
using StandIn.Native;
using UnityEngine;
using UnityEngine.UIElements;

namespace StandIn.Screens;

/// One screen: its panel and the node it is bound to.
public abstract class GameScreen
{
    public Panel Panel { get; protected set; }
    public Bindings.Key Key { get; protected set; }
    public GameScreens Game { get; internal set; }

    protected static Bindings Bindings => GameSubsystems.Get<BindingSubsystem>();

    /// Makes the panel and the node (called once, before the panel is added).
    protected internal abstract void Build();

    /// After the panel left the document.
    protected internal virtual void Closed() { }

    protected Panel NewPanel(string id, float x, float y, float w, float h)
    {
        var p = new Panel(id).At(x, y, w, h);
        p.style.backgroundColor = new Color(0.09f, 0.1f, 0.12f, 1f);
        return p;
    }

    protected Bindings.Key NewNode(string name) => Bindings.Add(Bindings.Root, name);

    /// Binds what was added under the panel since it was bound, as the game's widgets bind when
    /// they are made (not through Panel.Bind, which the game calls once per showing).
    protected void BindAdded()
    {
        if (Panel?.BoundKey.IsValid == true) BindableElements.BindUnder(Panel, Panel.BoundKey);
    }

    /// Drops the binding callbacks of the game's elements under e (before they are thrown away).
    protected static void Unbind(VisualElement e)
    {
        foreach (var x in e.Query()) if (x is IBindableElement) Bindings.Unbind(x);
    }
}

public sealed class GameScreens
{
    public VisualElement Root { get; }
    public PeopleFile Data { get; }
    public FloatingMenus Menus { get; }
    public GameScreen Current { get; private set; }
    public Panel Portal { get; private set; }

    /// root: the main UI document's root element.
    public GameScreens(VisualElement root, PeopleFile data)
    {
        Root = root;
        Data = data;
        Menus = new FloatingMenus(root);
        PersonFields.Declare();
    }

    public PersonData Person(uint uid) => Data.Person(uid) ?? throw new ArgumentException("no person " + uid);
    public PersonData Human => Data.Person(Data.Human);
    public ClubData ClubOf(PersonData p) => Data.Club(p?.Club ?? "");
    public ClubData HumanClub => ClubOf(Human);
    public ClubData OtherClub(ClubData c) => Data.Clubs.FirstOrDefault(x => x.Key != c?.Key);
    public IEnumerable<PersonData> PlayersOf(ClubData c) => Data.People.Where(p => p.IsPlayer && p.Club == c?.Key);

    /// The portal, the career's first screen (closes whatever is open over it).
    public void ShowPortal()
    {
        Close();
        if (Portal == null)
        {
            var bindings = GameSubsystems.Get<BindingSubsystem>();
            var key = bindings.Add(bindings.Root, "portal");
            Portal = new Panel("PortalScreen").At(0, 0, 0, 0);
            Portal.style.right = 0; Portal.style.bottom = 0;
            var club = HumanClub;
            Portal.Add(Ui.Text("portal-title", club?.Name ?? "", 0, 22).At(40, 20, 0, 0));
            Portal.Add(Ui.Text("portal-date", Ui.Date(Data.Date), 0, 14).At(40, 56, 0, 0));
            Portal.Add(Ui.Text("portal-manager", Human?.Name ?? "", 0, 14).At(40, 80, 0, 0));
            Portal.Add(Ui.Button("portal-continue", "Continue", NextDay, 120).At(40, 110, 0, 0));
            Portal.Add(Ui.Box("portal-news").At(40, 160, 800, 0));
            Root.Insert(0, Portal);
            Portal.Bind(key);
        }
        Portal.Show();
    }

    /// Continue: the game moves on a day (GameCode.NextDay); what happened shows on the portal.
    void NextDay()
    {
        var news = Portal.Q<VisualElement>("portal-news");
        foreach (var line in GameCode.NextDay()) news.Add(Ui.Text("news-line", line, 0, 14).Gap(top: 4));
        while (news.childCount > 8) news.RemoveAt(0);
        Portal.Q<SIText>("portal-date").text = Ui.Date(Data.Date);
    }

    /// Opens a screen over the portal, in place of the one open.
    public T Open<T>(T screen) where T : GameScreen
    {
        screen.Game = this;
        screen.Build();
        Close();
        Root.Add(screen.Panel);
        screen.Panel.Bind(screen.Key);
        screen.Panel.Show();
        Current = screen;
        return screen;
    }

    /// Closes the open screen; false when only the portal is up.
    public bool Close()
    {
        Menus.Close();
        var s = Current;
        if (s == null) return false;
        Current = null;
        s.Panel.RemoveFromHierarchy();
        var key = s.Key;
        GameSubsystems.Get<BindingSubsystem>().Remove(ref key);
        s.Closed();
        return true;
    }

    /// The player's click on a button of the open screen (the portal when none), found by its
    /// name or its caption; the answer says what was clicked.
    public string Click(string what)
    {
        VisualElement top = Current?.Panel ?? Portal;
        if (top == null) return "no screen";
        foreach (var e in top.Query())
        {
            if (e is not Button b || !b.enabledInHierarchy) continue;
            var caption = b.Q<SIText>()?.text ?? b.text;
            if (b.name != what && caption != what) continue;
            b.clickable?.Invoke(null);
            return $"clicked {b.name} '{caption}'";
        }
        return "no button '" + what + "' on " + (top as Panel)?.PanelID?.name;
    }
}

public static class QueryExtensions
{
    /// The element and everything under it, in document order.
    public static IEnumerable<VisualElement> Query(this VisualElement e)
    {
        yield return e;
        for (int i = 0; i < e.hierarchy.childCount; i++)
            foreach (var d in e.hierarchy.ElementAt(i).Query()) yield return d;
    }
}
