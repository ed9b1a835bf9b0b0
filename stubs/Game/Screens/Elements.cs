// Stands in for the game's BindingVariables element, which its add controls sit in (the plugin
// only reads the element's type name and its name).
using UnityEngine.UIElements;

namespace SI.Bindable;

public class BindingVariables : VisualElement
{
    public BindingVariables() { }
    public BindingVariables(string name) { this.name = name; }
}
