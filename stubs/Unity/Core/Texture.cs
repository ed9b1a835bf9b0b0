// Stand-in for UnityEngine.Texture, Texture2D, Sprite, RenderTexture and ImageConversion: a texture
// holds RGBA32 pixels in memory (row 0 at the bottom, as the engine stores them). PNG encode and
// decode are real (8-bit grey/RGB/RGBA/grey-alpha, non-interlaced); there is no JPEG encoder here,
// so EncodeToJPG returns an empty array, which the callers treat as a failed encode.
using System.IO.Compression;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

/// <summary>
/// Pixels are held in memory and moved between Texture2D and PNG bytes: EncodeToPNG flips the
/// stored bottom-first rows to top-first before writing, and LoadImage decodes the image, flips the
/// rows back and resizes the texture to the image's size.
/// </summary>
public class Texture : Object
{
    public Texture() { }
    public Texture(IntPtr pointer) : base(pointer) { }
    public virtual int width { get; protected set; }
    public virtual int height { get; protected set; }
}

public sealed class Texture2D : Texture
{
    internal byte[] RawPixels;
    public bool isReadable { get; private set; } = true;

    /// <summary>
    /// The format and mipChain arguments are ignored, so every texture holds four bytes per pixel
    /// and no mip levels, unlike Unity, which allocates storage in the requested format.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        Resize(width, height);
    }

    internal void Resize(int w, int h)
    {
        width = w; height = h;
        RawPixels = new byte[checked(w * h * 4)];
    }

    public void Apply() => Apply(true, false);
    public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
    /// <summary>
    /// Only the makeNoLongerReadable flag has an effect: nothing is uploaded and no mipmaps are
    /// built, unlike Unity, where Apply sends the pixels to the GPU.
    /// </summary>
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

    /// Rows top-first, as image files store them.
    internal byte[] TopDownRows()
    {
        var o = new byte[RawPixels.Length]; int row = width * 4;
        for (int y = 0; y < height; y++) Buffer.BlockCopy(RawPixels, y * row, o, (height - 1 - y) * row, row);
        return o;
    }

    internal void SetTopDownRows(int w, int h, byte[] rgba)
    {
        Resize(w, h); int row = w * 4;
        for (int y = 0; y < h; y++) Buffer.BlockCopy(rgba, y * row, RawPixels, (h - 1 - y) * row, row);
    }
}

public sealed class RenderTexture : Texture
{
    /// <summary>
    /// The depth argument is ignored and no buffer is allocated, unlike Unity, where depth sets the
    /// depth buffer's bit count.
    /// </summary>
    public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; internal set; }
    public Rect rect { get; internal set; }
}

public static class ImageConversion
{
    public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
    {
        if (tex == null) throw new ArgumentNullException(nameof(tex));
        if (!tex.isReadable) throw new ArgumentException($"Texture '{tex.name}' is not readable");
        return Png.Encode(tex.width, tex.height, tex.TopDownRows());
    }

    /// No JPEG encoder here: an empty array, which callers treat as a failed encode.
    public static Il2CppStructArray<byte> EncodeToJPG(Texture2D tex, int quality) => new Il2CppStructArray<byte>(0);
    public static Il2CppStructArray<byte> EncodeToJPG(Texture2D tex) => EncodeToJPG(tex, 75);

    /// Decodes a PNG into the texture (resizing it); false for data it can't decode.
    public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
    {
        if (tex == null || data == null) return false;
        var bytes = data.ToArray();
        // Any data that is not PNG, JPEG included, gives false here, whereas Unity's LoadImage
        // also decodes JPEG.
        if (!Png.TryDecode(bytes, out int w, out int h, out var rgba)) return false;
        tex.SetTopDownRows(w, h, rgba);
        if (markNonReadable) tex.Apply(false, true);
        return true;
    }

    public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);
}

/// A small PNG writer (RGBA8, filter 0) and reader (8-bit, colour types 0/2/4/6, all five filters).
internal static class Png
{
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    public static byte[] Encode(int w, int h, byte[] rgbaTopDown)
    {
        using var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            for (int y = 0; y < h; y++) { z.WriteByte(0); z.Write(rgbaTopDown, y * w * 4, w * 4); }
        var ihdr = new byte[13];
        BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h);
        ihdr[8] = 8; ihdr[9] = 6;
        using var o = new MemoryStream();
        o.Write(Signature);
        Chunk(o, "IHDR", ihdr);
        Chunk(o, "IDAT", raw.ToArray());
        Chunk(o, "IEND", []);
        return o.ToArray();
    }

    public static bool TryDecode(byte[] d, out int w, out int h, out byte[] rgba)
    {
        w = h = 0; rgba = null;
        try
        {
            if (d.Length < 8 || !d.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            int depth = 0, type = -1, interlace = 0;
            using var idat = new MemoryStream();
            for (int p = 8; p + 8 <= d.Length;)
            {
                int len = (int)RBE(d, p); string kind = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                if (len < 0 || p + 12 + len > d.Length) return false;
                if (kind == "IHDR")
                {
                    w = (int)RBE(d, p + 8); h = (int)RBE(d, p + 12);
                    depth = d[p + 16]; type = d[p + 17]; interlace = d[p + 20];
                }
                else if (kind == "IDAT") idat.Write(d, p + 8, len);
                else if (kind == "IEND") break;
                p += 12 + len;
            }
            int ch = type switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
            if (ch == 0 || depth != 8 || interlace != 0 || w <= 0 || h <= 0) return false;
            idat.Position = 0;
            using var z = new ZLibStream(idat, CompressionMode.Decompress);
            int stride = w * ch;
            var prev = new byte[stride]; var cur = new byte[stride];
            rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                int f = z.ReadByte();
                if (f < 0) return false;
                z.ReadExactly(cur);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= ch ? cur[i - ch] : 0, b = prev[i], c = i >= ch ? prev[i - ch] : 0;
                    cur[i] = (byte)(cur[i] + f switch { 0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => throw new InvalidDataException() });
                }
                for (int x = 0; x < w; x++)
                {
                    int o = (y * w + x) * 4, s = x * ch;
                    (byte r, byte g, byte bl, byte al) = ch switch
                    {
                        1 => (cur[s], cur[s], cur[s], (byte)255),
                        2 => (cur[s], cur[s], cur[s], cur[s + 1]),
                        3 => (cur[s], cur[s + 1], cur[s + 2], (byte)255),
                        _ => (cur[s], cur[s + 1], cur[s + 2], cur[s + 3]),
                    };
                    rgba[o] = r; rgba[o + 1] = g; rgba[o + 2] = bl; rgba[o + 3] = al;
                }
                (prev, cur) = (cur, prev);
            }
            return true;
        }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException or IOException or OverflowException) { return false; }
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static void Chunk(Stream o, string kind, byte[] data)
    {
        var head = new byte[8]; BE(head, 0, (uint)data.Length);
        System.Text.Encoding.ASCII.GetBytes(kind, 0, 4, head, 4);
        o.Write(head); o.Write(data);
        uint crc = Crc(Crc(0xFFFFFFFF, head.AsSpan(4)), data) ^ 0xFFFFFFFF;
        var c = new byte[4]; BE(c, 0, crc); o.Write(c);
    }

    private static uint[] _table;
    private static uint Crc(uint crc, ReadOnlySpan<byte> data)
    {
        _table ??= Enumerable.Range(0, 256).Select(n => { uint c = (uint)n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; return c; }).ToArray();
        foreach (byte b in data) crc = _table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static void BE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
    private static uint RBE(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);
}
