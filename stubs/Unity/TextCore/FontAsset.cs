// Stand-in for UnityEngine.TextCore.Text.FontAsset: a font asset holds the set of characters it can
// draw, a fallback list searched when asked to and an atlas texture. No glyphs are rendered. A
// font made from OS family names has the characters of the families the host installed
// (FontAsset.InstallFamily); a family nobody installed makes no font.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.TextCore.Text
{
    public class FontAsset : Object
    {
        private static readonly Dictionary<string, HashSet<int>> Families = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<int> _chars;
        private readonly Dictionary<int, FontAsset> _fallbackCache = new();

        public FontAsset(IntPtr pointer) : base(pointer) { _chars = new(); }
        private FontAsset(string name, IEnumerable<int> chars)
        {
            this.name = name; _chars = new(chars);
            atlasTextures = new[] { new Texture2D(1, 1, TextureFormat.Alpha8, false) { name = name + " atlas" } };
        }

        /// Makes an OS font family known, with the characters it can draw (for the host).
        public static void InstallFamily(string family, IEnumerable<char> characters)
            => Families[family] = new HashSet<int>(characters.Select(c => (int)c));

        /// A game font holding these characters (for the host's stand-in game screens).
        public static FontAsset Create(string name, IEnumerable<char> characters) => new(name, characters.Select(c => (int)c));

        public Il2CppSystem.Collections.Generic.List<FontAsset> fallbackFontAssetTable { get; set; }

        /// The glyph atlas textures (one blank texture each here, as nothing is rendered).
        public Texture2D[] atlasTextures { get; set; }

        public static FontAsset CreateFontAssetFromFamilyName(string familyName, int pointSize)
        {
            if (familyName == null || !Families.TryGetValue(familyName, out var chars)) return null;
            return new FontAsset(familyName, chars);
        }

        /// The first installed family as the face, the others as its fallbacks; null when none is installed.
        public static FontAsset CreateFontAssetWithOSFallbackList(Il2CppStringArray familyNames, int pointSize)
        {
            var found = (familyNames ?? new Il2CppStringArray(0)).Select(f => CreateFontAssetFromFamilyName(f, pointSize)).Where(f => f != null).ToList();
            if (found.Count == 0) return null;
            var face = found[0];
            face.fallbackFontAssetTable = new Il2CppSystem.Collections.Generic.List<FontAsset>();
            foreach (var f in found.Skip(1)) face.fallbackFontAssetTable.Add(f);
            return face;
        }

        /// Whether this font (and, with searchFallbacks, one of its fallbacks) has the character.
        /// tryAddCharacter has no effect: the font's set is fixed.
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
            => HasCharacter((int)character, searchFallbacks, tryAddCharacter);

        public bool HasCharacter(int character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (_chars.Contains(character)) return true;
            if (!searchFallbacks) return false;
            if (_fallbackCache.TryGetValue(character, out var hit)) return hit != null;
            hit = FindInFallbacks(character, new HashSet<FontAsset> { this });
            _fallbackCache[character] = hit;
            return hit != null;
        }

        private FontAsset FindInFallbacks(int character, HashSet<FontAsset> seen)
        {
            if (fallbackFontAssetTable == null) return null;
            foreach (var f in fallbackFontAssetTable)
            {
                if (f == null || !seen.Add(f)) continue;
                if (f._chars.Contains(character)) return f;
                var deeper = f.FindInFallbacks(character, seen);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// Forgets the cached fallback lookups (after the fallback list changed).
        public void ClearFallbackCharacterTable() => _fallbackCache.Clear();
    }
}
