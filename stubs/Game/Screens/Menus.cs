// Stands in for the game's floating dropdown menus: lists in the FloatingElement layer above the
// screens, under the control that opened them. An entry is picked by a click, a greyed one takes
// none, and an entry with a submenu opens it beside itself when the pointer comes onto it (or on a
// click). A press outside the lists closes them. Each list is bound to a node whose children are
// named by the entries' places (0, 1, ... in hex) and hold what each entry stands for under
// row.PropertyValue.
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace StandIn.Screens;

public sealed class MenuEntry
{
    public string Text;
    public bool Disabled;
    /// What the entry stands for in the game's list (read back under row.PropertyValue); null: nothing.
    public double? Type;
    public List<MenuEntry> Sub;
    public Action Picked;

    public MenuEntry(string text, Action picked = null) { Text = text; Picked = picked; }
}

public sealed class FloatingMenus
{
    const float EntryW = 240, EntryH = 28;
    readonly VisualElement _layer, _blocker;
    readonly List<(VisualElement List, Bindings.Key Key, MenuEntry Owner)> _levels = new();

    public FloatingMenus(VisualElement documentRoot)
    {
        _layer = Ui.Box("FloatingElement").At(0, 0, 0, 0);
        _layer.style.right = 0; _layer.style.bottom = 0;
        _layer.pickingMode = PickingMode.Ignore;
        _blocker = Ui.Box("floating-blocker").At(0, 0, 0, 0);
        _blocker.style.right = 0; _blocker.style.bottom = 0;
        _blocker.RegisterCallback<PointerDownEvent>((Action<PointerDownEvent>)(_ => Close()));
        Ui.Shown(_blocker, false);
        _layer.Add(_blocker);
        documentRoot.Add(_layer);
    }

    public bool IsOpen => _levels.Count > 0;

    /// Opens a menu under the element (closing any other).
    public void Open(VisualElement opener, List<MenuEntry> entries)
    {
        Close();
        _layer.BringToFront();
        Ui.Shown(_blocker, true);
        var b = opener.worldBound;
        var (x, y) = Local(b.x, b.yMax);
        AddLevel(entries, x, y, null);
    }

    public void Close()
    {
        while (_levels.Count > 0) DropLevel();
        Ui.Shown(_blocker, false);
    }

    // Panel coordinates to the layer's own (the document root may be scaled).
    (float, float) Local(float x, float y)
    {
        var o = _layer.worldBound;
        float s = _layer.layout.width > 0 ? o.width / _layer.layout.width : 1f;
        return ((x - o.x) / s, (y - o.y) / s);
    }

    void AddLevel(List<MenuEntry> entries, float x, float y, MenuEntry owner)
    {
        var bindings = GameSubsystems.Get<BindingSubsystem>();
        var key = bindings.Add(bindings.Root, "dropdown-list");
        var list = Ui.Box("dropdown-list").At(x, y, EntryW, 0);
        list.style.backgroundColor = new Color(0.12f, 0.13f, 0.16f, 1f);
        int level = _levels.Count;
        for (int i = 0; i < entries.Count; i++)
        {
            var m = entries[i];
            string hex = i.ToString("X");
            var node = bindings.Add(key, hex);
            if (m.Type is double t) bindings.SetAt(node, "row.PropertyValue", new NumericTypedValue(t));
            var entry = Ui.Row("dropdown-entry", EntryH, "sub-dropdown-content-container");
            var bound = new BindingRoot { name = "entry-binding", Path = hex };
            bound.style.flexGrow = 1;
            bound.Add(Ui.Text("text", m.Text).Gap(left: 8));
            entry.Add(bound);
            if (m.Disabled) entry.SetEnabled(false);
            entry.RegisterCallback<PointerEnterEvent>((Action<PointerEnterEvent>)(_ => Hover(level, m, entry)));
            Ui.OnClick(entry, () => Choose(level, m, entry));
            list.Add(entry);
        }
        _layer.Add(list);
        BindableElements.BindUnder(list, key);
        _levels.Add((list, key, owner));
    }

    void DropLevel()
    {
        var (list, key, _) = _levels[^1];
        _levels.RemoveAt(_levels.Count - 1);
        list.RemoveFromHierarchy();
        GameSubsystems.Get<BindingSubsystem>().Remove(ref key);
    }

    /// The pointer on an entry: deeper lists of other entries go, its own submenu opens.
    void Hover(int level, MenuEntry m, VisualElement entry)
    {
        if (level >= _levels.Count) return;
        if (_levels.Count > level + 1 && _levels[level + 1].Owner == m) return;
        while (_levels.Count > level + 1) DropLevel();
        if (m.Sub == null || m.Disabled) return;
        var lb = _levels[level].List.worldBound;
        var (x, y) = Local(lb.xMax + 2, entry.worldBound.y);
        AddLevel(m.Sub, x, y, m);
    }

    void Choose(int level, MenuEntry m, VisualElement entry)
    {
        if (m.Sub != null) { Hover(level, m, entry); return; }
        Close();
        m.Picked?.Invoke();
    }
}
