// Stands in for Unity's asset types: Texture, Texture2D (keeps its pixels; LoadImage reads the size
// from the image header; EncodeToPNG writes a real PNG), Sprite, Font, Shader and Material (keep
// their values; nothing is drawn).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

public class Texture : Object
{
    public virtual int width { get; set; }
    public virtual int height { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
    public int anisoLevel { get; set; } = 1;
}

public class Texture2D : Texture
{
    private Color32[] _pixels;
    public TextureFormat format { get; private set; }

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
    /// <summary>
    /// The mipChain and linear arguments are ignored: no mip levels are kept and no color space is
    /// recorded, whereas Unity allocates mipmaps and marks the texture linear or sRGB.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
    {
        format = textureFormat;
        Reinitialize(width, height);
    }

    private static Texture2D _white;
    public static Texture2D whiteTexture
    {
        get
        {
            if (_white) return _white;
            _white = new Texture2D(4, 4) { name = "UnityWhite" };
            var px = new Color32[16];
            for (var i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            _white.SetPixels32(px);
            return _white;
        }
    }

    public bool Reinitialize(int w, int h)
    {
        base.width = w;
        base.height = h;
        _pixels = new Color32[w * h];
        return true;
    }

    public void SetPixels(Color[] colors) { for (var i = 0; i < _pixels.Length && i < colors.Length; i++) _pixels[i] = colors[i]; }
    public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
    /// <summary>
    /// Does nothing, so the texture's pixels stay as they were; Unity copies the given area of the
    /// active render target into the texture.
    /// </summary>
    public void ReadPixels(Rect source, int destX, int destY) { }
    public void Apply() { }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

    // Reads the size from a PNG or JPEG header; the pixels stay blank.
    public bool LoadImage(byte[] data, bool markNonReadable) => LoadImage(data);
    public bool LoadImage(byte[] data)
    {
        if (data == null || data.Length < 24) return false;
        if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            return Reinitialize(BigEndian(data, 16), BigEndian(data, 20));
        if (data[0] == 0xFF && data[1] == 0xD8)
        {
            for (var i = 2; i + 9 < data.Length;)
            {
                if (data[i] != 0xFF) { i++; continue; }
                var marker = data[i + 1];
                var len = (data[i + 2] << 8) | data[i + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    return Reinitialize((data[i + 7] << 8) | data[i + 8], (data[i + 5] << 8) | data[i + 6]);
                i += 2 + len;
            }
        }
        return false;
    }
    private static int BigEndian(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];

    // A real PNG of the pixels (RGBA, 8 bits, rows stored top first as PNG wants).
    public byte[] EncodeToPNG()
    {
        var raw = new MemoryStream();
        for (var y = height - 1; y >= 0; y--)
        {
            raw.WriteByte(0);
            for (var x = 0; x < width; x++)
            {
                var p = _pixels[y * width + x];
                raw.WriteByte(p.r); raw.WriteByte(p.g); raw.WriteByte(p.b); raw.WriteByte(p.a);
            }
        }
        var z = new MemoryStream();
        z.WriteByte(0x78); z.WriteByte(0x9C);
        using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(d);
        z.Write(BigEndianBytes(Adler32(raw.ToArray())), 0, 4);

        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
        var ihdr = new byte[13];
        Array.Copy(BigEndianBytes((uint)width), 0, ihdr, 0, 4);
        Array.Copy(BigEndianBytes((uint)height), 0, ihdr, 4, 4);
        ihdr[8] = 8; ihdr[9] = 6;
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", new byte[0]);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        s.Write(BigEndianBytes((uint)data.Length), 0, 4);
        var td = new byte[4 + data.Length];
        for (var i = 0; i < 4; i++) td[i] = (byte)type[i];
        Array.Copy(data, 0, td, 4, data.Length);
        s.Write(td, 0, td.Length);
        s.Write(BigEndianBytes(Crc32(td)), 0, 4);
    }

    private static byte[] BigEndianBytes(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    private static uint Adler32(byte[] d)
    {
        uint a = 1, b = 0;
        foreach (var x in d) { a = (a + x) % 65521; b = (b + a) % 65521; }
        return (b << 16) | a;
    }

    private static uint Crc32(byte[] d)
    {
        var c = 0xFFFFFFFFu;
        foreach (var x in d)
        {
            c ^= x;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }
    public Vector4 border { get; private set; }

    /// <summary>
    /// The extrude and meshType arguments are ignored because no sprite mesh is built; Unity uses
    /// them to generate the sprite's geometry.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
        SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
        new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border, name = texture ? texture.name : "" };
}

public enum SpriteMeshType { FullRect, Tight }

public sealed class Font : Object
{
    public Font() { }
    public Font(string name) { this.name = name; }
}

public sealed class Shader : Object
{
    private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
    internal static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();

    /// <summary>
    /// Always returns a new Shader carrying the given name; Unity returns null when no shader of
    /// that name is found.
    /// </summary>
    public static Shader Find(string name) => new Shader { name = name };
    public static int PropertyToID(string name)
    {
        lock (Ids)
        {
            if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }
    public static void SetGlobalFloat(int id, float v) => Globals[id] = v;
    public static void SetGlobalFloat(string name, float v) => Globals[PropertyToID(name)] = v;
    public static void SetGlobalVector(int id, Vector4 v) => Globals[id] = v;
    public static void SetGlobalVector(string name, Vector4 v) => Globals[PropertyToID(name)] = v;
    public static void SetGlobalColor(int id, Color v) => Globals[id] = v;
    public static void SetGlobalColor(string name, Color v) => Globals[PropertyToID(name)] = v;
    public static void SetGlobalTexture(int id, Texture v) => Globals[id] = v;
    public static void SetGlobalTexture(string name, Texture v) => Globals[PropertyToID(name)] = v;
}

public class Material : Object
{
    private Dictionary<int, object> _values = new Dictionary<int, object>();

    public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        renderQueue = source.renderQueue;
        enableInstancing = source.enableInstancing;
        _values = new Dictionary<int, object>(source._values);
    }

    public Shader shader { get; set; }
    public int renderQueue { get; set; } = -1;
    public bool enableInstancing { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

    /// <summary>
    /// Both overloads always return true, so callers never take their no-property branch; Unity
    /// returns false when the material's shader lacks the property.
    /// </summary>
    public bool HasProperty(string name) => true;
    public bool HasProperty(int id) => true;
    private T Get<T>(int id) => _values.TryGetValue(id, out var v) && v is T t ? t : default;

    public void SetFloat(string name, float v) => _values[Shader.PropertyToID(name)] = v;
    public void SetFloat(int id, float v) => _values[id] = v;
    public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
    public float GetFloat(int id) => Get<float>(id);
    public void SetInt(string name, int v) => SetFloat(name, v);
    public void SetInt(int id, int v) => SetFloat(id, v);
    public void SetColor(string name, Color v) => _values[Shader.PropertyToID(name)] = v;
    public void SetColor(int id, Color v) => _values[id] = v;
    public Color GetColor(string name) => Get<Color>(Shader.PropertyToID(name));
    public Color GetColor(int id) => Get<Color>(id);
    public void SetVector(string name, Vector4 v) => _values[Shader.PropertyToID(name)] = v;
    public void SetVector(int id, Vector4 v) => _values[id] = v;
    public Vector4 GetVector(string name) => Get<Vector4>(Shader.PropertyToID(name));
    public Vector4 GetVector(int id) => Get<Vector4>(id);
    public void SetTexture(string name, Texture v) => _values[Shader.PropertyToID(name)] = v;
    public void SetTexture(int id, Texture v) => _values[id] = v;
    public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
    public Texture GetTexture(int id) => Get<Texture>(id);
    public void SetVectorArray(string name, Vector4[] v) => _values[Shader.PropertyToID(name)] = v;
    public void SetVectorArray(int id, Vector4[] v) => _values[id] = v;
}
