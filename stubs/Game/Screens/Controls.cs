// Stands in for the game's editing controls on its screens: the number combobox (FMCombobox: the
// number's preview (an amount, or the name of a level), a number field its selection field opens,
// stepper buttons, the number bound under a path, kept between a least and a greatest value) and
// the dropdown (SIDropdown: the current choice; a click opens its menu).
using FM.UI.Widgets;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace StandIn.Screens;

public sealed class MoneyBox
{
    public readonly FMCombobox Combo;
    public readonly LongField Field;
    readonly SIText _preview;

    /// changed is told each new number (between min and max) the field takes.
    public MoneyBox(string path, long value, long step, Func<long, string> format, Action<long> changed, long min = 0, long max = long.MaxValue)
    {
        Combo = Ui.Make<FMCombobox>("combobox");
        Combo.ValueBinding.Path = path;
        Combo.style.flexDirection = FlexDirection.Row;
        Combo.style.alignItems = Align.Center;
        Combo.style.height = 32;
        _preview = Ui.Text("preview", format(value), 120, 0, "si-combobox__preview-element").Gap(left: 6);
        Field = Ui.Make<LongField>("amount-field");
        Field.style.width = 120;
        Field.SetValueWithoutNotify(value);
        Ui.Shown(Field, false);
        Field.RegisterCallback<ChangeEvent<long>>((Action<ChangeEvent<long>>)(e =>
        {
            if (e.newValue < min || e.newValue > max) { Field.value = Math.Clamp(e.newValue, min, max); return; }
            _preview.text = format(e.newValue);
            changed(e.newValue);
        }));
        // The field closes again when it loses the focus.
        Field.RegisterCallback<FocusOutEvent>((Action<FocusOutEvent>)(_ => Ui.Shown(Field, false)));
        Combo.Add(Ui.Glyph("lower", "−", 28, () => Field.value = Math.Max(min, Field.value - step), "si-combobox__lower-button"));
        Combo.Add(_preview);
        Combo.Add(Field);
        Combo.Add(Ui.Glyph("selection", "✎", 28, Open, "si-combobox__selection-field").Gap(left: 4));
        Combo.Add(Ui.Glyph("raise", "+", 28, () => Field.value = Math.Min(max, Field.value + step), "si-combobox__raise-button").Gap(left: 4));
    }

    /// The selection field: the number field opens with the focus.
    void Open()
    {
        Ui.Shown(Field, true);
        Field.Focus();
    }
}

public sealed class Dropdown
{
    public readonly SIDropdown Drop;
    public readonly SIText Text;

    /// A dropdown showing text; entries gives its menu when it is clicked. inner, when given, holds
    /// the text (e.g. a binding remapper around it).
    public Dropdown(string name, string text, float width, FloatingMenus menus, Func<List<MenuEntry>> entries,
        string textName = "value", VisualElement inner = null)
    {
        Drop = Ui.Make<SIDropdown>(name);
        Drop.style.flexDirection = FlexDirection.Row;
        Drop.style.alignItems = Align.Center;
        Drop.style.width = width;
        Drop.style.height = 30;
        Drop.style.backgroundColor = new Color(0.2f, 0.22f, 0.26f, 1f);
        Text = Ui.Text(textName, text).Gap(left: 6);
        if (inner != null) { inner.Add(Text); Drop.Add(inner); }
        else Drop.Add(Text);
        Ui.OnClick(Drop, () => menus.Open(Drop, entries()));
    }
}
