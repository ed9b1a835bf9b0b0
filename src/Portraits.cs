using System;
using System.Collections.Generic;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

/// Circular portraits next to the reply bubbles.  See PortraitCore for the parts that are testable.
///
/// Nothing here reads the assets: loading the picture is left to the game's own image code (SetImage).
internal static class Portraits
{
    /// <summary>
    /// Lookups go through this cache with GameData.Generation passed alongside the type and uid, so
    /// the game's conversion runs only when the cache calls the supplier.
    /// </summary>
    private static readonly PortraitCore.IdCache Ids = new PortraitCore.IdCache();

    // (image, waiting-for-the-picture state) per live holder, polled by Tick until the picture has
    // arrived, the wait gives up or the image has left its panel.
    private static readonly List<(VisualElement, PortraitCore.PendingImage)> Pending = new();
    private static bool _warned;
    internal static int Shown, Hidden, Errors, Opaqued, GaveUp;
    private static string IdFor(uint uid, int type) =>
        Ids.Get(GameData.Generation, type, uid, () => {
            // A failed conversion is counted and logged through Warn and yields an empty id rather
            // than an exception, so Attach carries on with that id.
            try { return FM.UI.DatabaseObjectImageHelpers.ConvertObjectIDToAddressableID((int)uid,
                       (FM.UI.DatabaseTableType)type) ?? ""; }
            catch (Exception e) { Warn("id of " + uid + ": " + e.Message); return ""; }
        });

    /// <summary>
    /// Every problem is counted, but only the first is logged, so a lookup that fails on every
    /// reply cannot flood the log. The logging call itself is never allowed to throw.
    /// </summary>
    private static void Warn(string what)
    {
        Errors++;
        if (_warned) return;
        _warned = true;
        try { Plugin.L.LogWarning("Portraits (letter kept): " + what); } catch { }
    }

    /// <summary>
    /// Only direct children are searched (hierarchy, not contentContainer). Our portrait is
    /// recognised by its name alone.
    /// </summary>
    private static VisualElement Find(VisualElement holder)
    {
        for (var i = 0; i < holder.hierarchy.childCount; i++)
        {
            var c = holder.hierarchy.ElementAt(i);
            if (PortraitCore.IsPortraitName(c.name)) return c;
        }
        return null;
    }

    /// <summary>
    /// Each source is checked in its own try, so a failing cast or style read still lets the other
    /// one decide. The result is false when neither shows a texture, sprite or render texture.
    /// </summary>
    private static bool HasPicture(VisualElement img)
    {
        try
        {
            var bg = img.resolvedStyle.backgroundImage;
            if (bg.texture != null || bg.sprite != null || bg.renderTexture != null) return true;
        }
        catch { }
        try
        {
            var i = img.TryCast<UnityEngine.UIElements.Image>();
            if (i != null && (i.image != null || i.sprite != null)) return true;
        }
        catch { }
        return false;
    }

    private static void Forget(VisualElement img)
    {
        // Walks backwards so RemoveAt skips nothing. It compares native pointers rather than
        // wrapper objects.
        for (var i = Pending.Count - 1; i >= 0; i--)
            if (Pending[i].Item1.Pointer == img.Pointer) Pending.RemoveAt(i);
    }

    private static void Await(VisualElement img)
    {
        // Dropping any earlier entry first keeps at most one wait per image.
        Forget(img);
        // Clear the background now; when the picture turns out opaque Tick gives it the neutral
        // background back.
        img.style.backgroundColor = new StyleColor(Color.clear);
        Pending.Add((img, new PortraitCore.PendingImage()));
    }

    /// Polls the images that are waiting for their picture.
    internal static void Tick()
    {
        // Walks backwards because entries are removed during the loop.
        for (var i = Pending.Count - 1; i >= 0; i--)
        {
            var (img, pend) = Pending[i];
            try
            {
                // The image has left its panel, so polling it would never end.
                if (img.panel == null) { Pending.RemoveAt(i); continue; }
                switch (pend.Poll(HasPicture(img)))
                {
                    case PortraitCore.Step.Wait: continue;
                    case PortraitCore.Step.Opaque:
                        // Opaque picture: put the neutral background back behind it.
                        img.style.backgroundColor = new StyleColor(ChatLook.Neutral); Opaqued++; break;
                    // Any other outcome counts as a give-up. The background then stays clear.
                    default: GaveUp++; break;
                }
                Pending.RemoveAt(i);
            }
            catch { Pending.RemoveAt(i); }
        }
    }

    private static void Hide(VisualElement img)
    {
        // Each step has its own try, so one failure still lets the image be hidden and cleared.
        try { Forget(img); } catch { }
        try { img.style.display = DisplayStyle.None; } catch { }
        try { (img.TryCast<SIImage>())?.ClearImage(); } catch { }
        Hidden++;
    }

    /// Shows the portrait of the person with the given uid and database table type in our holder,
    /// clipped to a circle of the given size.  Uid 0, or a person whose id is the default one, gets
    /// no portrait: our image is then just hidden and the bubble stays unchanged.
    /// Every problem ends our part: the reply was already shown without the portrait.
    public static void Attach(VisualElement holder, uint uid, int type, float size)
    {
        VisualElement img = null;
        try
        {
            if (holder == null) return;
            img = Find(holder);
            var id = uid == 0 ? "" : IdFor(uid, type);
            if (PortraitCore.IsDefault(id))
            {
                if (img != null) Hide(img);
                return;
            }
            var want = PortraitCore.ElementName(id);
            if (img != null && img.name == want)
            {
                img.style.display = DisplayStyle.Flex;
                // Wait again only while the background is still cleared and no wait is running for
                // this image.
                if (img.style.backgroundColor.value.a < 0.01f
                    && !Pending.Exists(p => p.Item1.Pointer == img.Pointer))
                    Await(img);
                return;
            }
            SIImage pic;
            if (img == null)
            {
                // A new image sits absolutely at the holder's top-left. A radius of half the size
                // makes it a circle (size 40 gives radius 20). It ignores picking so clicks reach
                // the bubble.
                pic = new SIImage();
                img = pic;
                var s = pic.style;
                s.position = Position.Absolute;
                s.left = new StyleLength(0);
                s.top = new StyleLength(0);
                s.width = new StyleLength(size);
                s.height = new StyleLength(size);
                // Clear now: Tick puts the background back when the picture turns out opaque.
                s.backgroundColor = new StyleColor(Color.clear);
                ChatLook.Radius(s, size / 2f);
                s.overflow = Overflow.Hidden;
                pic.pickingMode = PickingMode.Ignore;
                holder.Add(pic);
            }
            else
            {
                pic = img.TryCast<SIImage>();
                // A portrait-named child that is not an SIImage cannot take SetImage, so it is
                // only hidden.
                if (pic == null) { Hide(img); return; }
                try { pic.ClearImage(); } catch { }
            }
            // The name is set before loading, so the next Attach for the same id takes the early
            // return above.
            pic.name = want;
            pic.style.display = DisplayStyle.Flex;
            // The wait is registered before SetImage, so Tick already polls when the picture
            // lands. If SetImage throws, the catch's Hide removes the entry again.
            Await(pic);
            pic.SetImage(id, null);
            Shown++;
        }
        catch (Exception e)
        {
            Warn(e.GetType().Name + ": " + e.Message);
            try { if (img != null) Hide(img); } catch { }
        }
    }

    internal static Dictionary<string, object> Stats() => new() {
        ["shown"] = Shown, ["hidden"] = Hidden, ["errors"] = Errors,
        ["opaque"] = Opaqued, ["gaveUp"] = GaveUp, ["pending"] = Pending.Count,
    };
}
