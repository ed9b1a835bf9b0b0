// Stand-in for the game's SI.Bindable.Panel: a screen (or a part of one) with an id, shown by Show,
// bound to a node of the binding graph by Bind, which binds the bindable elements under it to paths
// under that node (again when the panel is attached, for elements added since).
using System.Runtime.CompilerServices;
using UnityEngine.UIElements;

namespace SI.Bindable;

public class PanelID : Il2CppSystem.Object
{
    public string name { get; set; }
    public PanelID(string name) { this.name = name; }
}

public class Panel : VisualElement
{
    public PanelID PanelID { get; set; }
    /// The node the panel is bound to (0 until Bind).
    public Bindings.Key BoundKey { get; private set; }

    public Panel() { RegisterCallback<AttachToPanelEvent>(new Action<AttachToPanelEvent>(OnAttachToPanel)); }
    public Panel(string id) : this() { PanelID = new PanelID(id); name = id; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        style.display = DisplayStyle.Flex;
        visible = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Bind(Bindings.Key key)
    {
        BoundKey = key;
        BindableElements.BindUnder(this, key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttachToPanel(AttachToPanelEvent evt)
    {
        if (BoundKey.IsValid) BindableElements.BindUnder(this, BoundKey);
    }
}
