// Stand-in for the game's FM.UI.Widgets.FMCombobox: a number input bound to a path (ValueBinding);
// the bound value shows in the LongField inside it.
using SI.Bindable;
using UnityEngine.UIElements;

namespace FM.UI.Widgets;

public class FMCombobox : VisualElement, IBindableElement
{
    public BindingInfo ValueBinding { get; } = new();

    public Bindings.Key BindTo(Bindings bindings, Bindings.Key context)
    {
        bindings.Unbind(this);
        if (!string.IsNullOrEmpty(ValueBinding.Path))
            bindings.Bind(context, ValueBinding.Path, this, new Action<Bindings.Key, TypedValue>((_, v) => Show(v)));
        return context;
    }

    private void Show(TypedValue v)
    {
        if (v is not NumericTypedValue n) return;
        var field = Field(this);
        if (field != null) field.value = (long)n.Value;
    }

    private static LongField Field(VisualElement e)
    {
        for (int i = 0; i < e.hierarchy.childCount; i++)
        {
            var c = e.hierarchy.ElementAt(i);
            if (c is LongField f) return f;
            if (Field(c) is { } inner) return inner;
        }
        return null;
    }
}
