// Stands in for the game's Preferences screen: a tab group whose bar (TabButtons, holding the
// preferences' button set) shows one tab button per page, the selected one carrying the active
// class, and beside it the selected page's content (TabsContent). A click on a tab button selects
// it and shows its page.
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace StandIn.Screens;

public sealed class Preferences : GameScreen
{
    const string ActiveClass = "buttongroup__button--active";
    const string ButtonSet = "AllPreferencesOverviewPreferencesFMMenuCardGridCompositionSet";
    static readonly Color TextOn = Color.white, TextOff = new(0.62f, 0.65f, 0.7f, 1f);

    /// Each page: its tab's title and the settings it lists with their values.
    static readonly (string Title, (string Name, string Value)[] Rows)[] Pages =
    {
        ("General", new[] { ("Language", "English"), ("Currency", "Euro (€)"), ("Auto-save", "Monthly") }),
        ("Interface", new[] { ("Skin", "Default"), ("Zoom", "100%"), ("Show tooltips", "Yes") }),
        ("Sounds", new[] { ("Music", "On"), ("Sound effects", "On"), ("Volume", "80%") }),
        ("Advanced", new[] { ("Processing speed", "Normal"), ("Database detail", "Full") }),
    };

    readonly List<SIButton> _tabs = new();
    VisualElement _content;

    protected internal override void Build()
    {
        Key = NewNode("preferences");
        Panel = NewPanel("PreferencesScreen", 80, 60, 1600, 900);
        var body = Ui.Box("preferences-body").At(0, 0, 1600, 900);
        body.Add(Ui.Text("preferences-title", "Preferences", 0, 24).At(24, 14, 0, 0));
        // The bar is as wide as its buttons; the content below it takes the group's width.
        var group = Ui.Box("preferences-tabs").At(24, 60, 1552, 820);
        group.style.alignItems = Align.FlexStart;
        var bar = Ui.Row("TabButtons", 40);
        var set = Ui.Row(ButtonSet, 40);
        for (int i = 0; i < Pages.Length; i++)
        {
            int at = i;
            var b = Ui.Make<SIButton>("navigation-tab-default-default", "buttongroup__button");
            b.style.height = 40;
            b.style.paddingLeft = b.style.paddingRight = 14;
            b.clicked += () => Select(at);
            b.Add(Ui.Text("navigation-tab-title-text", Pages[i].Title, 0, 15));
            _tabs.Add(b);
            set.Add(b);
        }
        bar.Add(set);
        group.Add(bar);
        _content = Ui.Box("TabsContent").Sized(1552, 760).Gap(top: 12);
        group.Add(_content);
        body.Add(group);
        Panel.Add(body);
        Select(0);
    }

    /// Shows page i and marks its tab as the active one.
    void Select(int i)
    {
        for (int t = 0; t < _tabs.Count; t++)
        {
            bool on = t == i;
            if (on) _tabs[t].AddToClassList(ActiveClass); else _tabs[t].RemoveFromClassList(ActiveClass);
            _tabs[t].Q<SIText>().style.color = on ? TextOn : TextOff;
        }
        _content.Clear();
        foreach (var (name, value) in Pages[i].Rows)
            _content.Add(Ui.Row("preference-row", 32).With(Ui.Text("preference-name", name, 260, 14), Ui.Text("preference-value", value, 0, 14)));
    }
}
