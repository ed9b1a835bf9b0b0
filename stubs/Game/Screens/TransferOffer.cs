// Stands in for the game's transfer offer form (TransferOfferTool), as the manager's own bid for
// another club's player (buying) or as the counter to another club's bid for one of his players
// (selling). A "To: Club (Player)" header; in a scrolling list, the Basics, Add-ons and Clauses
// sections, their rows (a label, then an amount combobox and/or dropdowns, a delete icon on what
// can go; a clause without a control is a line with its delete icon), and "+ Add" dropdowns that
// open menus of what can be added (a player exchange through submenus of clubs and players); below
// the list the Entire Offer row (negotiable, deadline) and the bar buttons. The screen's node holds
// the offer under transfer-offer/transferoffer (HumanIsBuying, TransferOfferType), the clubs
// (BuyingClub, SellingClub, Human.Club, each with its Name), the Player with its Name, the amounts
// under items.<id>.Value and the exchanged people under exchange.<id>. Make Offer makes the bid in
// the game (GameCode.MakeOffer) and the form closes a moment later, which sends it; Negotiate Offer
// puts the fee asked to the buying club, whose decision shows under the buttons.
// As a loan offer (the manager asks to borrow another club's player; TransferOfferType 3) the list
// holds the loan-offer-contents: the Loan Clauses and Loan Options sections, each a template with its
// "+ Add" dropdown on its title's line, their money rows and their flags (a line with its delete
// icon); the bar has only Cancel (no loan is made in the game).
using FM.UI;
using SI.Bindable;
using SI.Core;
using StandIn.Native;
using UnityEngine.UIElements;

namespace StandIn.Screens;

public sealed class TransferOffer : GameScreen
{
    sealed class Item
    {
        public string Id = "", Section = "", Label = "", Kind = "flag";
        public long Amount, Step = 1;
        public bool Percent, Removable;
        public string Target;
        public string[] Targets;
        public PersonData Person;
    }

    static readonly (string Section, string Caption)[] Sections = { ("basic", "Basics"), ("fees", "Add-ons"), ("clauses", "Clauses") };
    static readonly (string Section, string Caption)[] LoanSections = { ("loanclauses", "Loan Clauses"), ("loanoptions", "Loan Options") };

    public PersonData Player { get; }
    public bool Buying { get; }
    public bool Loan { get; }
    public ClubData Buyer { get; private set; }
    public ClubData Seller { get; private set; }
    readonly List<Item> _items = new();
    VisualElement _list;
    SIText _answer;
    int _next, _remappers;
    long _bid, _offer;

    /// buying: the manager bids for another club's player; else another club bids for his. loan: the
    /// bid is to borrow him.
    public TransferOffer(PersonData player, bool buying, bool loan = false) { Player = player; Buying = buying; Loan = loan; }

    static ReferenceTypedValue Ref(Il2CppSystem.Object o) => new(o);
    static DatabaseRecordReference ClubRef(ClubData c) => new(DatabaseTableType.None, c.Index);

    protected internal override void Build()
    {
        var p = Player;
        var own = Game.HumanClub;
        var theirs = Buying ? Game.ClubOf(p) : Game.OtherClub(own);
        if (own == null || theirs == null || theirs.Key == own.Key || !Buying && p.Club != own.Key) throw new ArgumentException($"no offer between two clubs for {p.Name}");
        Buyer = Buying ? own : theirs;
        Seller = Buying ? theirs : own;

        Key = NewNode("transfer-offer-editor");
        var offer = Bindings.SetAt(Key, "transfer-offer.transferoffer", Ref(new Il2CppSystem.Object()));
        Bindings.SetAt(offer, "HumanIsBuying", new BooleanTypedValue(Buying));
        Bindings.SetAt(offer, "TransferOfferType", new NumericTypedValue(Loan ? 3 : 1));
        foreach (var (path, club) in new[] { ("BuyingClub", Buyer), ("SellingClub", Seller), ("Human.Club", own) })
        {
            var n = Bindings.SetAt(Key, path, Ref(ClubRef(club)));
            Bindings.SetAt(n, "Name", new ReferenceTypedValue(club.Name));
        }
        Bindings.SetAt(Key, "Human", Ref(new PersonReference(Game.Human.Index)));
        var player = Bindings.SetAt(Key, "Player", Ref(new PersonReference(p.Index)));
        Bindings.SetAt(player, "Name", new ReferenceTypedValue(p.Name));

        long fee = _bid = Math.Max(250_000, p.Ca * 40_000L);
        if (Loan)
        {
            New(new Item { Section = "loanclauses", Label = "Wage Contribution", Kind = "money", Amount = 50, Step = 5, Percent = true });
            New(new Item { Section = "loanclauses", Label = "Monthly Fee", Kind = "money", Amount = 20_000, Step = 5_000, Removable = true });
            New(new Item { Section = "loanclauses", Label = "Recall Clause", Removable = true });
            New(new Item { Section = "loanoptions", Label = "Option to Extend", Removable = true });
        }
        else
        {
            New(new Item { Section = "basic", Label = "Fee", Kind = "money", Amount = fee, Step = 250_000,
                Target = "Upfront", Targets = new[] { "Upfront", "Over 12 Months", "Over 24 Months" } });
            New(new Item { Section = "fees", Label = "Appearance Fee", Kind = "money", Amount = 50_000, Step = 5_000, Removable = true });
            New(new Item { Section = "clauses", Label = "Sell-On Clause", Kind = "money", Amount = 10, Step = 5, Percent = true, Removable = true });
            New(new Item { Section = "clauses", Label = "Friendly Match", Removable = true });
        }

        Panel = NewPanel("TransferOfferTool", 60, 60, 1400, 900);
        Panel.Add(Ui.Text("offer-header", $"To: {theirs.Name} ({p.Name})", 0, 18).At(20, 16, 0, 0));
        var scroll = new ScrollView { name = "offer-sections" }.At(20, 60, 1100, 620);
        _list = scroll;
        Panel.Add(scroll);
        Dropdown negotiable = null, deadline = null;
        negotiable = new Dropdown("offer-negotiable", "Negotiable", 180, Game.Menus,
            () => Choices(new[] { "Negotiable", "Non-Negotiable" }, x => negotiable.Text.text = x));
        deadline = new Dropdown("offer-deadline", "In 3 Days", 180, Game.Menus,
            () => Choices(new[] { "In 1 Day", "In 3 Days", "In 1 Week" }, x => deadline.Text.text = x));
        Panel.Add(Ui.Row("entire-offer", 44).At(20, 700, 0, 0)
            .With(Ui.Text("entire-offer-label", "Entire Offer", 280), negotiable.Drop, deadline.Drop.Gap(left: 12)));
        var bar = Ui.Row("offer-buttons", 40).At(20, 820, 0, 0);
        if (Loan)
            bar.With(Ui.Button("cancel-offer", "Cancel", Done, 120));
        else if (Buying)
            bar.With(Ui.Button("make-offer", "Make Offer", MakeOffer, 160), Ui.Button("cancel-offer", "Cancel", Done, 120));
        else
            bar.With(Ui.Button("reject-offer", "Reject Offer", Done, 160), Ui.Button("negotiate-offer", "Negotiate Offer", Negotiate, 180),
                Ui.Button("accept-offer", "Accept Offer", Done, 160));
        Panel.Add(bar);
        Panel.Add(_answer = Ui.Text("offer-answer", "", 0, 14).At(20, 866, 0, 0));
        Redraw();
    }

    void Done() { if (Game.Current == this) Game.Close(); }

    long Amount(string label) => _items.FirstOrDefault(i => i.Label == label)?.Amount ?? 0;

    void MakeOffer()
    {
        if (_offer != 0) return;
        long addOns = _items.Where(i => i.Section == "fees" && i.Kind == "money").Sum(i => i.Amount);
        _offer = GameCode.MakeOffer(Player, Buyer, Seller, Amount("Fee"), addOns);
        _answer.text = "Offer made";
        Panel.schedule.Execute(Done).StartingIn(300);
    }

    void Negotiate() => _answer.text = GameCode.Counter(Player, Buyer, Seller, _bid, Amount("Fee"));

    protected internal override void Closed()
    {
        if (_offer != 0) GameCode.CommitOffer(_offer);
    }

    void New(Item i)
    {
        i.Id = "i" + _next++;
        _items.Add(i);
        if (i.Kind == "money") Bindings.SetAt(Key, $"items.{i.Id}.Value", new NumericTypedValue(i.Amount));
        else if (i.Person != null) Bindings.SetAt(Key, $"exchange.{i.Id}", Ref(new PersonReference(i.Person.Index)));
        else Bindings.SetAt(Key, $"items.{i.Id}", null);
    }

    void Redraw()
    {
        Unbind(_list);
        _list.Clear();
        _remappers = 0;
        VisualElement contents = null;
        if (Loan) _list.Add(contents = Ui.Box("loan-offer-contents"));
        foreach (var (section, caption) in Loan ? LoanSections : Sections)
        {
            var at = _list;
            if (Loan)
            {
                var name = section == "loanclauses" ? "loan-clauses" : "loan-options";
                contents.Add(at = Ui.Box(name + "-template"));
                at.Add(Ui.Row("loan-section-title", 36).Gap(top: 10).With(Ui.Text("section-title", caption, 0, 16),
                    AddControl(name + "-add-dropdown", () => LoanMenu(section)).Gap(left: 16)));
            }
            else _list.Add(Ui.Text("section-title", caption, 0, 16).Gap(top: 10));
            foreach (var i in _items.Where(x => x.Section == section)) at.Add(RowOf(i));
            if (section == "fees") _list.Add(AddControl("fees-add-dropdown", FeeMenu));
            if (section == "clauses") _list.Add(AddControl("clauses-add-dropdown", ClauseMenu));
        }
        BindAdded();
    }

    VisualElement RowOf(Item i)
    {
        var row = Ui.Row("offer-row", 44).With(Ui.Text("offer-label", i.Label, 280));
        var bound = new BindingRoot { name = "item-binding", Path = (i.Person != null ? "exchange." : "items.") + i.Id };
        bound.style.flexDirection = FlexDirection.Row;
        bound.style.alignItems = Align.Center;
        if (i.Kind == "money")
        {
            bound.Add(new MoneyBox("Value", i.Amount, i.Step, v => i.Percent ? v + "%" : Ui.Money(v), v =>
            {
                i.Amount = v;
                Bindings.SetAt(Key, $"items.{i.Id}.Value", new NumericTypedValue(v));
            }).Combo);
            if (i.Targets != null)
            {
                Dropdown d = null;
                d = new Dropdown("payment-dropdown", i.Target, 180, Game.Menus, () => Choices(i.Targets, x => { i.Target = x; d.Text.text = x; }));
                bound.Add(d.Drop.Gap(left: 12));
            }
        }
        else if (i.Kind == "exchange")
        {
            // The exchanged person's name follows the remapper's node; the menu changes who it is.
            var remapper = new BindingRemapper { name = "exchange-person-name-remapper" + _remappers++, Path = "exchange." + i.Id };
            var d = new Dropdown("exchange-dropdown", i.Person.Name, 240, Game.Menus, () => ExchangeMenu(p => Exchange(i, p)), "value", remapper);
            row.Add(d.Drop);
        }
        row.Add(bound);
        if (i.Removable) row.Add(Ui.Glyph("ui-concepts-delete_small", "×", 22, () => Remove(i)).Gap(left: 8));
        return row;
    }

    VisualElement AddControl(string name, Func<List<MenuEntry>> menu)
    {
        var d = new Dropdown("add-dropdown", "+ Add", 120, Game.Menus, menu, "secondary-combobox-text");
        return Ui.Row(name, 36).With(d.Drop);
    }

    static List<MenuEntry> Choices(string[] options, Action<string> pick) =>
        options.Select(x => new MenuEntry(x, () => pick(x))).ToList();

    bool Has(string label) => _items.Any(i => i.Label == label);

    MenuEntry Fee(string label, double type, long amount, long step) =>
        new(label, () => Add(new Item { Section = "fees", Label = label, Kind = "money", Amount = amount, Step = step, Removable = true }))
            { Type = type, Disabled = Has(label) };

    List<MenuEntry> FeeMenu() => new()
    {
        Fee("Appearance Fee", 1, 50_000, 5_000),
        Fee("Goal Bonus", 2, 25_000, 5_000),
        Fee("International Cap Fee", 3, 25_000, 5_000),
        Fee("Promotion Fee", 4, 100_000, 25_000),
        new("Player Exchange") { Type = 5, Sub = ExchangeMenu(p => Add(new Item
            { Section = "fees", Label = "Player Exchange", Kind = "exchange", Person = p, Removable = true })) },
    };

    /// The clubs, each with a submenu of its players (the one offered for is left out).
    List<MenuEntry> ExchangeMenu(Action<PersonData> pick) =>
        Game.Data.Clubs.Select(c => new MenuEntry(c.Name)
        {
            Sub = Game.PlayersOf(c).Where(p => p.Uid != Player.Uid).Select(p => new MenuEntry(p.Name, () => pick(p))).ToList(),
        }).ToList();

    List<MenuEntry> ClauseMenu()
    {
        MenuEntry Flag(string label, double type) =>
            new(label, () => Add(new Item { Section = "clauses", Label = label, Removable = true })) { Type = type, Disabled = Has(label) };
        return new()
        {
            new("Sell-On Clause", () => Add(new Item { Section = "clauses", Label = "Sell-On Clause", Kind = "money", Amount = 10, Step = 5,
                Percent = true, Removable = true })) { Type = 11, Disabled = Has("Sell-On Clause") },
            Flag("Friendly Match", 12),
            Flag("Relegation Release Clause", 13),
            Flag("Matching Offer Clause", 14),
        };
    }

    List<MenuEntry> LoanMenu(string section)
    {
        MenuEntry Entry(string label, double type, long amount = 0, long step = 1) =>
            new(label, () => Add(new Item { Section = section, Label = label, Kind = amount > 0 ? "money" : "flag", Amount = amount, Step = step,
                Removable = true })) { Type = type, Disabled = Has(label) };
        return section == "loanclauses"
            ? new() { Entry("Monthly Fee", 21, 20_000, 5_000), Entry("Recall Clause", 22), Entry("Playing Time Clause", 23) }
            : new() { Entry("Option to Buy", 24, 1_000_000, 250_000), Entry("Option to Extend", 25) };
    }

    void Add(Item i)
    {
        New(i);
        Redraw();
    }

    void Exchange(Item i, PersonData p)
    {
        i.Person = p;
        Bindings.SetAt(Key, $"exchange.{i.Id}", Ref(new PersonReference(p.Index)));
        Redraw();
    }

    void Remove(Item i)
    {
        _items.Remove(i);
        var node = Bindings.Resolve(Key, (i.Person != null ? "exchange." : "items.") + i.Id);
        if (node.IsValid) Bindings.Remove(ref node);
        Redraw();
    }
}
