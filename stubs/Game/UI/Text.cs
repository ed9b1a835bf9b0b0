// Stand-in for the game's SI.UI text label (SI.UI.Text) and the images its UI loads by addressable
// id (ImageCatalog: what the host registers stands for the game's image bundles).
using UnityEngine;
using UnityEngine.UIElements;

namespace SI.UI;

public class Text : TextElement { }

public static class ImageCatalog
{
    private static readonly Dictionary<string, Texture2D> Images = new(StringComparer.Ordinal);

    public static void Register(string addressableId, Texture2D texture)
    {
        lock (Images) Images[addressableId] = texture;
    }

    public static bool Contains(string addressableId)
    {
        lock (Images) return Images.ContainsKey(addressableId ?? "");
    }

    public static bool TryGet(string addressableId, out Texture2D texture)
    {
        lock (Images) return Images.TryGetValue(addressableId ?? "", out texture);
    }
}
