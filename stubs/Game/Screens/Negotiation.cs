// Stands in for the game's contract negotiation table (ContractNegotiationTool): first the promises
// page, then, once the promises are finalised, the contract terms. Each row (frames-contract-terms)
// has its label and note, and an amount combobox, a dropdown or a plain value; fixed rows are
// locked, agreed ones ticked, bonuses and clauses deletable, and Add Bonus / Add Clause open menus
// of what can be added. The agent answers in the column on the right when the manager suggests.
// The screen's node holds the player (Player), the negotiation session under "negotiation" (its
// type tells the page; its StartDate, EndDate and the possible end dates under it) and each row's
// node under terms.<id> with its value under Value (the playing time, a level combobox, under
// PlayingTime.PropertyValue beside its possible values, PlayingTimeComponentInfo.PossibleValues).
// The game's own verdicts come from its native negotiation object (GameCode): the agent rates the
// playing-time promise, the terms (A) and the final deal (B).
using FM.UI;
using SI.Bindable;
using SI.Core;
using StandIn.Native;
using UnityEngine.UIElements;

namespace StandIn.Screens;

/// A date as the negotiation holds it: its text shows the packed value (the year above bit 17, the
/// day of the year in bits 8-16).
public sealed class GameDateValue : Il2CppSystem.Object
{
    public long Data1 { get; }
    public GameDateValue(DateTime d) { Data1 = Pack(d); }
    public static long Pack(DateTime d) => ((long)d.Year << 17) | ((long)d.DayOfYear << 8);
    public override string ToString() => "Data1=" + Data1;
}

public sealed class Negotiation : GameScreen
{
    sealed class Term
    {
        public string Id = "", Label = "", Sub = "", Kind = "text", Text = "", Status = "", Path = "Value";
        public long Amount, Step = 1;
        public bool Removable, Locked;
        public string Target, Choice;
        public string[] Targets, Choices, Levels;   // Levels: a level combobox's names, for the values 1, 2, ...
    }

    static readonly string[] Roles = { "Star Player", "Important Player", "Regular Starter", "Squad Player", "Impact Sub" };
    static readonly string[] Years = { "1 Year", "2 Years", "3 Years", "4 Years", "5 Years" };
    static readonly string[] Percents = { "5%", "10%", "15%" };
    static readonly (string Name, double Type)[] Bonuses =
        { ("Appearance Fee", 1), ("Goal Bonus", 2), ("Clean Sheet Bonus", 3), ("Promotion Bonus", 4), ("Team of the Year Bonus", 5) };

    public PersonData Person { get; }
    public bool OnPromises { get; private set; } = true;
    readonly List<Term> _promises = new(), _terms = new();
    VisualElement _table, _agent, _buttons;
    Bindings.Key _negotiation;
    DateTime _start;
    int _next, _wantedLevel;
    long _native;
    double _demand = 1.1;   // the wage wanted, over the current one

    public Negotiation(PersonData person) { Person = person; }

    List<Term> Page => OnPromises ? _promises : _terms;

    static ReferenceTypedValue Ref(Il2CppSystem.Object o) => new(o);

    /// A playing-time level's rating for the agent: 100 for Star Player, 25 less a level down.
    static int PromiseRating(long level) => 100 - 25 * ((int)level - 1);

    protected internal override void Build()
    {
        var p = Person;
        _start = DateTime.Parse(Game.Data.Date, System.Globalization.CultureInfo.InvariantCulture);
        // The playing time the player wants: Important Player from an ability of 130, else Regular Starter.
        _wantedLevel = p.Ca >= 130 ? 2 : 3;
        _native = GameCode.NewNegotiation(p, PromiseRating(_wantedLevel));
        Key = NewNode("contract-negotiation");
        Bindings.SetAt(Key, "Player", Ref(new PersonReference(p.Index)));
        _negotiation = Bindings.SetAt(Key, "negotiation", Ref(new PreContractPromisesEditSessionReference()));
        Bindings.SetAt(_negotiation, "StartDate.PropertyValue", Ref(new GameDateValue(_start)));
        var ends = new Il2CppSystem.Collections.Generic.List<TypedValue>();
        for (int y = 1; y <= Years.Length; y++)
        {
            var r = new Record();
            r.Set("PropertyValue", new NumericTypedValue(GameDateValue.Pack(_start.AddYears(y))));
            ends.Add(Ref(r));
        }
        Bindings.SetAt(_negotiation, "EndDateComponentInfo.PossibleValues", Ref(ends));

        New(_promises, new Term { Label = "Playing Time", Kind = "money", Path = "PlayingTime.PropertyValue", Amount = 3, Levels = Roles });
        New(_promises, new Term { Label = "Squad Improvement", Kind = "choice", Choice = "No Promise",
            Choices = new[] { "No Promise", "Sign a Quality Striker", "Sign a Quality Defender" } });
        long wage = p.Contract?.Wage ?? 1000;
        New(_terms, new Term { Label = "Contract Type", Text = "Full-Time", Locked = true, Status = "agreed" });
        New(_terms, new Term { Label = "Wage", Kind = "money", Amount = wage, Step = 250, Sub = $"Current: {Ui.Money(wage)} p/w",
            Target = "p/w", Targets = new[] { "p/w", "p/m", "p/a" } });
        New(_terms, new Term { Label = "Contract Length", Kind = "choice", Choice = "3 Years", Choices = Years });
        New(_terms, new Term { Label = "Squad Status", Kind = "choice", Choice = "Regular Starter", Choices = Roles });
        New(_terms, new Term { Label = "Signing-On Fee", Kind = "money", Amount = 50000, Step = 5000 });
        New(_terms, new Term { Label = "Goal Bonus", Kind = "money", Amount = 2000, Step = 250, Removable = true });
        New(_terms, new Term { Label = "Injury Release Clause", Removable = true });
        SetEnd();

        Panel = NewPanel("ContractNegotiationTool", 60, 60, 1400, 900);
        var club = Game.ClubOf(p)?.Name ?? "";
        Panel.Add(Ui.Text("title", "Contract Negotiation", 0, 24, "heading").At(20, 16, 0, 0));
        Panel.Add(Ui.Text("club-player-text", $"{club} ({p.Name})", 0, 16).At(20, 56, 0, 0));
        _table = Ui.Box("terms-table").At(20, 100, 1040, 0);
        _agent = Ui.Box("agent-comments").At(1150, 100, 230, 0);
        _buttons = Ui.Row("negotiation-buttons", 40).At(20, 820, 0, 0);
        Panel.With(_table, _agent, _buttons);
        Say("Agent: Let's start with what my client is being promised.");
        Redraw();
    }

    void New(List<Term> page, Term t)
    {
        t.Id = "t" + _next++;
        page.Add(t);
        Store(t);
        if (t.Levels == null) return;
        // The levels the game offers, best first, as the combobox's component lists them.
        var levels = new Il2CppSystem.Collections.Generic.List<TypedValue>();
        for (int i = 0; i < t.Levels.Length; i++)
        {
            var row = new Record();
            row.Set("DisplayValue", new ReferenceTypedValue(t.Levels[i]));
            row.Set("PropertyValue", new NumericTypedValue(i + 1));
            var entry = new Record();
            entry.Set("RowData", Ref(row));
            levels.Add(Ref(entry));
        }
        var info = t.Path[..t.Path.IndexOf('.')] + "ComponentInfo.PossibleValues";
        Bindings.SetAt(Key, $"terms.{t.Id}.{info}", Ref(levels));
    }

    /// The row's value on its node.
    void Store(Term t)
    {
        TypedValue v = t.Kind == "money" ? new NumericTypedValue(t.Amount)
            : t.Kind == "choice" ? new ReferenceTypedValue(t.Choice) : new ReferenceTypedValue(t.Text);
        Bindings.SetAt(Key, $"terms.{t.Id}.{t.Path}", v);
    }

    /// The contract's end date follows the length chosen.
    void SetEnd()
    {
        var len = _terms.FirstOrDefault(t => t.Label == "Contract Length");
        int years = len == null ? 3 : Array.IndexOf(Years, len.Choice) + 1;
        Bindings.SetAt(_negotiation, "EndDate.PropertyValue", new NumericTypedValue(GameDateValue.Pack(_start.AddYears(Math.Max(1, years)))));
    }

    void Say(string line)
    {
        var t = Ui.Text("agent-line", line, 230, 13).Gap(top: 6);
        t.style.whiteSpace = WhiteSpace.Normal;
        _agent.Add(t);
        while (_agent.childCount > 6) _agent.RemoveAt(0);
    }

    void Redraw()
    {
        Unbind(_table);
        _table.Clear();
        foreach (var t in Page) _table.Add(RowOf(t));
        _buttons.Clear();
        if (OnPromises)
        {
            _buttons.Add(Ui.Button("suggest-promises", "Suggest Promises", SuggestPromises, 180));
            _buttons.Add(Ui.Button("finalise-promises", "Finalise Promises", FinalisePromises, 180));
        }
        else
        {
            var add = Ui.Row("add-row", 40).Gap(top: 12);
            add.Add(AddControl("AddBonusSelectedValue", "Add Bonus", BonusMenu));
            add.Add(AddControl("AddClauseSelectedValue", "Add Clause", ClauseMenu).Gap(left: 24));
            _table.Add(add);
            _buttons.Add(Ui.Button("suggest-terms", "Suggest Terms", SuggestTerms, 180));
            _buttons.Add(Ui.Button("finalise-deal", "Finalise Deal", FinaliseDeal, 180));
        }
        BindAdded();
    }

    VisualElement RowOf(Term t)
    {
        var row = Ui.Row("term-row", 44, "frames-contract-terms");
        if (t.Status.Length > 0) row.AddToClassList("contract-negotiation-status-" + t.Status);
        var bound = new BindingRoot { name = "term-binding", Path = "terms." + t.Id };
        bound.style.flexDirection = FlexDirection.Row;
        bound.style.alignItems = Align.Center;
        bound.style.flexGrow = 1;
        bound.style.height = 44;
        var label = Ui.Box("term-label").Sized(420, 0).With(Ui.Text("primary-text", t.Label));
        if (t.Sub.Length > 0) label.Add(Ui.Text("secondary-text", t.Sub, 0, 11));
        bound.Add(label);
        if (t.Kind == "money")
        {
            var box = t.Levels == null
                ? new MoneyBox(t.Path, t.Amount, t.Step, Ui.Money, v => { t.Amount = v; Store(t); })
                : new MoneyBox(t.Path, t.Amount, 1, v => t.Levels[v - 1], v => { t.Amount = v; Store(t); }, 1, t.Levels.Length);
            bound.Add(box.Combo);
            if (t.Targets != null)
            {
                Dropdown d = null;
                d = new Dropdown("inputs-combobox1", t.Target, 120, Game.Menus, () => Choices(t.Targets, x => { t.Target = x; d.Text.text = x; }));
                bound.Add(d.Drop.Gap(left: 12));
            }
        }
        else if (t.Kind == "choice")
        {
            Dropdown d = null;
            d = new Dropdown("inputs-combobox0", t.Choice, 240, Game.Menus, () => Choices(t.Choices, x =>
            {
                t.Choice = x; d.Text.text = x; Store(t);
                if (t.Label == "Contract Length") SetEnd();
            }));
            bound.Add(d.Drop);
        }
        else if (t.Text.Length > 0) bound.Add(Ui.Text("value-text", t.Text).Gap(left: 20));
        if (t.Status == "agreed") bound.Add(Ui.Box("tick-visible").Sized(16, 16).Gap(left: 12));
        if (t.Locked) bound.Add(Ui.Box("padlock", "padlock-closed", "grey-icon-colour").Sized(16, 16).Gap(left: 12));
        if (t.Removable) bound.Add(Ui.Glyph("delete", "×", 22, () => Remove(t), "ui-concepts-delete_small").Gap(left: 12));
        return row.With(bound);
    }

    static List<MenuEntry> Choices(string[] options, Action<string> pick) =>
        options.Select(x => new MenuEntry(x, () => pick(x))).ToList();

    VisualElement AddControl(string name, string caption, Func<List<MenuEntry>> menu)
    {
        var d = new Dropdown("add-dropdown", caption, 160, Game.Menus, menu, "label");
        return new BindingVariables(name).With(d.Drop);
    }

    bool Has(string label) => _terms.Any(t => t.Label == label);

    List<MenuEntry> BonusMenu() => Bonuses.Select(b => new MenuEntry(b.Name,
            () => Add(new Term { Label = b.Name, Kind = "money", Amount = 500, Step = 250, Removable = true }))
        { Type = b.Type, Disabled = Has(b.Name) }).ToList();

    List<MenuEntry> ClauseMenu() => new()
    {
        new("Relegation Wage Drop", () => Add(new Term { Label = "Relegation Wage Drop", Kind = "choice", Choice = "25%",
            Choices = new[] { "10%", "25%", "50%" }, Removable = true })) { Type = 11, Disabled = Has("Relegation Wage Drop") },
        new("Injury Release Clause", () => Add(new Term { Label = "Injury Release Clause", Removable = true }))
            { Type = 12, Disabled = Has("Injury Release Clause") },
        new("Minimum Fee Release Clause", () => Add(new Term { Label = "Minimum Fee Release Clause", Kind = "money",
            Amount = 10_000_000, Step = 500_000, Removable = true })) { Type = 13, Disabled = Has("Minimum Fee Release Clause") },
        new("Yearly Wage Rise") { Type = 14, Disabled = Has("Yearly Wage Rise"), Sub = Percents.Select(x => new MenuEntry(x,
            () => Add(new Term { Label = "Yearly Wage Rise", Kind = "choice", Choice = x, Choices = Percents, Removable = true }))).ToList() },
    };

    void Add(Term t)
    {
        New(_terms, t);
        Redraw();
    }

    void Remove(Term t)
    {
        Page.Remove(t);
        var node = Bindings.Resolve(Key, "terms." + t.Id);
        if (node.IsValid) Bindings.Remove(ref node);
        Redraw();
    }

    protected internal override void Closed()
    {
        GameCode.FreeNegotiation(_native);
        _native = 0;
    }

    bool PromiseStands() => GameCode.RatePromise(_native, (int)_promises[0].Amount, PromiseRating(_promises[0].Amount));

    void SuggestPromises()
    {
        var time = _promises[0];
        if (!PromiseStands())
        {
            time.Amount = _wantedLevel;
            Store(time);
            Say($"Agent: My client expects to be {(_wantedLevel == 2 ? "an " : "a ")}{Roles[_wantedLevel - 1]}.");
            Redraw();
        }
        else Say("Agent: My client is happy with those promises.");
    }

    void FinalisePromises()
    {
        // Promises below what he wants cost more in wages.
        bool stands = PromiseStands();
        if (!stands) _demand = 1.2;
        OnPromises = false;
        Bindings.SetAt(Key, "negotiation", Ref(new ContractEditSessionReference()));
        Say(stands ? "Agent: My client accepts those promises. Now for the contract itself."
            : "Agent: My client isn't happy with those promises; he'll want more money.");
        Redraw();
    }

    long Wanted => (long)((Person.Contract?.Wage ?? 1000) * _demand);
    long Offered => _terms.FirstOrDefault(t => t.Label == "Wage")?.Amount ?? 0;

    void SuggestTerms()
    {
        // The terms' rating: the wage offered as a percentage of the wage wanted.
        int rating = (int)Math.Min(int.MaxValue, 100 * Offered / Math.Max(1, Wanted));
        Say(GameCode.RateTerms(_native, rating) ? "Agent: Those terms look fair." : $"Agent: We're looking for at least {Ui.Money(Wanted)} p/w.");
    }

    void FinaliseDeal()
    {
        // The player's demand: the wage wanted as a percentage of the wage offered.
        int demand = (int)Math.Min(int.MaxValue, 100 * Wanted / Math.Max(1, Offered));
        Say(GameCode.SignOff(_native, demand) ? "Agent: We have a deal. My client will sign." : "Agent: My client won't sign for that.");
    }
}
