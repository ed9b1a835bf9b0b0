// Stand-in for the game's bindable elements (SI.Bindable): BindingRoot (the node at a path under the
// enclosing binding, for the elements under it), BindingRemapper (a node of its own whose "binding"
// child follows the value at a path), and the binding of the elements under a bound panel.
using SI.Core;
using UnityEngine.UIElements;

namespace SI.Bindable;

/// An element that binds itself to a path under the node its enclosing element is bound to.
public interface IBindableElement
{
    /// Binds to paths under context; returns the node the elements under it bind to.
    Bindings.Key BindTo(Bindings bindings, Bindings.Key context);
}

public static class BindableElements
{
    /// Binds every bindable element under root (not root itself) to paths under key; a nested
    /// Panel is left to its own Bind.
    public static void BindUnder(VisualElement root, Bindings.Key key)
    {
        var bindings = GameSubsystems.Get<BindingSubsystem>();
        if (bindings == null) return;
        for (int i = 0; i < root.hierarchy.childCount; i++)
        {
            var child = root.hierarchy.ElementAt(i);
            if (child is Panel) continue;
            var inner = child is IBindableElement b ? b.BindTo(bindings, key) : key;
            if (inner.IsValid) BindUnder(child, inner);
        }
    }
}

/// Where a bindable element binds: a dotted path under its context.
public class BindingInfo : Il2CppSystem.Object
{
    public string Path { get; set; } = "";
}

public class BindingRoot : VisualElement, IBindableElement
{
    public Bindings.Key Key { get; set; }
    public string Path { get; set; } = "";

    public Bindings.Key BindTo(Bindings bindings, Bindings.Key context)
    {
        var k = bindings.Resolve(context, Path);
        Key = k.IsValid ? k : bindings.SetAt(context, Path, null);
        return Key;
    }
}

public class BindingRemapper : VisualElement, IBindableElement
{
    private Bindings.Key _context;

    /// The remapper's own node (named as the element), whose "binding" child holds the value at Path.
    public Bindings.Key Key { get; set; }
    public string Path { get; set; } = "";

    public Bindings.Key BindTo(Bindings bindings, Bindings.Key context)
    {
        bindings.Unbind(this);
        var own = Key;
        if (!own.IsValid || !_context.Equals(context) || bindings.GetNode(ref own) == null)
        {
            if (own.IsValid) bindings.Remove(ref own);
            Key = bindings.Add(context, name);
            _context = context;
        }
        var target = Key;
        bindings.Bind(context, Path, this, new Action<Bindings.Key, TypedValue>((_, v) => bindings.SetAt(target, "binding", v)));
        return Key;
    }
}
