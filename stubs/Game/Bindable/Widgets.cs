// Stand-in for the game's own elements (SI.Bindable): SIText (a label whose text follows a bound
// path), SIImage (an image loaded by its addressable id), SIButton and SIDropdown.
using SI.UI;
using UnityEngine.UIElements;

namespace SI.Bindable;

public class SIText : Text, IBindableElement
{
    public BindingInfo TextBinding { get; } = new();

    public SIText() { }
    public SIText(string text) { this.text = text; }

    public Bindings.Key BindTo(Bindings bindings, Bindings.Key context)
    {
        bindings.Unbind(this);
        if (!string.IsNullOrEmpty(TextBinding.Path))
            bindings.Bind(context, TextBinding.Path, this, new Action<Bindings.Key, TypedValue>((_, v) => text = v?.AsString() ?? ""));
        return context;
    }
}

public class SIImage : VisualElement
{
    /// The addressable id last asked for ("" when cleared).
    public string ImageId { get; private set; } = "";

    /// Shows the image registered under the addressable id as the background; onLoaded is called
    /// once it is shown. An id with no image leaves the element without one.
    public void SetImage(string addressableId, Il2CppSystem.Action onLoaded)
    {
        ImageId = addressableId ?? "";
        if (!ImageCatalog.TryGet(ImageId, out var texture)) { ClearBackground(); return; }
        style.backgroundImage = new StyleBackground(texture);
        onLoaded?.Invoke();
    }

    public void ClearImage()
    {
        ImageId = "";
        ClearBackground();
    }

    private void ClearBackground() => style.backgroundImage = new StyleBackground(StyleKeyword.Null);
}

public class SIButton : Button
{
    public SIButton() { }
    public SIButton(Il2CppSystem.Action clicked) : base(clicked) { }
}

public class SIDropdown : VisualElement { }
