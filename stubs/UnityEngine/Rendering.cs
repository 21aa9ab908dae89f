// Stand-in for the host: Unity's rendering types (cameras, lights, renderers, meshes, materials, shaders,
// textures, sprites, fonts). Nothing is drawn; textures keep real pixels so pictures can be read and encoded.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ALIVE.Stubs;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Renderers, meshes, materials and property blocks keep what they are given and hand it back.
    /// Shader.PropertyToID gives each name the next index in a shared list, and every int-keyed
    /// material or block call maps that ID back to its name. Textures hold their pixels in memory:
    /// LoadImage fills them through the Png decoder, EncodeToPNG writes them out, and ReadPixels
    /// copies the active render texture's fill colour.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Rectangle, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Only the tag is checked, so a disabled camera tagged MainCamera can be returned here,
        /// unlike Unity, which returns the first enabled one.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.gameObject.tag == "MainCamera");

        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 16f / 9f;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public bool useOcclusionCulling { get; set; }
        public int pixelWidth => targetTexture?.width ?? Screen.width;
        public int pixelHeight => targetTexture?.height ?? Screen.height;

        public void Render() { }

        // A pinhole projection from the camera's transform, in pixels from the bottom left; z is the depth.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float f = pixelHeight / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            if (Math.Abs(local.z) < 1E-6f) return new Vector3(pixelWidth / 2f, pixelHeight / 2f, local.z);
            return new Vector3(pixelWidth / 2f + local.x * f / local.z, pixelHeight / 2f + local.y * f / local.z, local.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        /// <summary>
        /// This is a zero-size box at the transform's position, unlike Unity, whose renderer bounds
        /// enclose the drawn mesh in world space.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get => _materials.FirstOrDefault(); set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => _materials.ToArray(); set => _materials = value?.ToArray() ?? Array.Empty<Material>(); }
        /// <summary>
        /// Unlike Unity, where reading material gives this renderer its own copy, this returns the
        /// shared material, so a change made through it reaches every renderer sharing it;
        /// materials behaves the same.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = new MaterialPropertyBlock();
            if (properties != null) _block.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Mesh : Object
    {
        /// <summary>
        /// Unity's mesh arrays give a copy on each read, but here the array itself is returned, so
        /// writing into it changes the mesh without assigning it back.
        /// </summary>
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Shader : Object
    {
        private static readonly List<string> Ids = new List<string>();
        // The properties a material of this shader has, as the game's content declares them.
        internal readonly List<(string Name, ShaderPropertyType Type, Vector2 Range)> m_properties = new List<(string, ShaderPropertyType, Vector2)>();

        /// <summary>
        /// Unity gives null for a shader it cannot find, but here every name gives a new shader
        /// with no properties.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                int id = Ids.IndexOf(name);
                if (id >= 0) return id;
                Ids.Add(name);
                return Ids.Count - 1;
            }
        }

        internal static string NameOf(int id)
        {
            lock (Ids) return id >= 0 && id < Ids.Count ? Ids[id] : string.Empty;
        }

        public int GetPropertyCount() => m_properties.Count;
        public string GetPropertyName(int propertyIndex) => m_properties[propertyIndex].Name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_properties[propertyIndex].Type;
        public Vector2 GetPropertyRangeLimits(int propertyIndex) => m_properties[propertyIndex].Range;
        public int FindPropertyIndex(string propertyName) => m_properties.FindIndex(p => p.Name == propertyName);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
            foreach (var k in source._keywords) _keywords.Add(k);
            globalIlluminationFlags = source.globalIlluminationFlags;
            renderQueue = source.renderQueue;
            Engine.Track(this);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => Get("_MainTex_ST_offset", Vector2.zero); set => _values["_MainTex_ST_offset"] = value; }
        public Vector2 mainTextureScale { get => Get("_MainTex_ST_scale", Vector2.one); set => _values["_MainTex_ST_scale"] = value; }
        public string[] shaderKeywords { get => _keywords.ToArray(); set { _keywords.Clear(); foreach (var k in value ?? Array.Empty<string>()) _keywords.Add(k); } }

        private T Get<T>(string key, T fallback) => _values.TryGetValue(key, out var v) && v is T t ? t : fallback;

        /// <summary>
        /// Unity answers from the shader's properties alone, but here a name also counts once any
        /// value has been set under it on this material.
        /// </summary>
        public bool HasProperty(string name) => _values.ContainsKey(name) || (shader?.FindPropertyIndex(name) ?? -1) >= 0;
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public Color GetColor(string name) => Get(name, Color.white);
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public int GetInt(string name) => (int)GetFloat(name);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Vector2 GetTextureScale(string name) => Get(name + "_ST_scale", Vector2.one);
        /// <summary>
        /// Unity lists every texture property of the shader, but here only names holding a texture,
        /// or a _MainTex entry, are listed.
        /// </summary>
        public string[] GetTexturePropertyNames() => _values.Where(kv => kv.Value is Texture || kv.Key == "_MainTex").Select(kv => kv.Key).ToArray();
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void Clear() => _values.Clear();
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public void SetTexture(string name, Texture value) => _values[name] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _values.Clear();
            if (other != null) foreach (var kv in other._values) _values[kv.Key] = kv.Value;
        }
    }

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
        private static Texture2D _white;
        internal Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
            Engine.Track(this);
        }

        public TextureFormat format { get; private set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return _white;
            }
        }

        internal void Resize(int w, int h)
        {
            width = Math.Max(0, w);
            height = Math.Max(0, h);
            m_pixels = new Color[width * height];
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped, and wrapMode is ignored, whereas Unity
        /// clamps or repeats them by wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color;
        }
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) block[j * blockWidth + i] = GetPixel(x + i, y + j);
            return block;
        }
        /// <summary>
        /// An array of the wrong length is copied as far as both reach and leaves the rest
        /// unchanged, where Unity rejects a mismatched SetPixels array.
        /// </summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Reads from the active render texture, which the stand-in never draws into: the pixels read are its clear colour.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, from?.m_fill ?? Color.clear);
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) => ReadPixels(source, destX, destY);

        /// <summary>An 8-bit RGBA PNG of the pixels, rows from the top as PNG wants them.</summary>
        public byte[] EncodeToPNG() => Png.Encode(width, height, m_pixels);

        // A PNG is decoded; a JPEG takes its size and a flat grey, as nothing is drawn from it here.
        internal bool Decode(byte[] data)
        {
            if (!Png.Decode(data, out int w, out int h, out Color[] pixels))
            {
                if (!Png.JpegSize(data, out w, out h)) return false;
                pixels = Enumerable.Repeat(Color.gray, w * h).ToArray();
            }
            // Format keeps its value from construction, unlike Unity, which sets it from the
            // loaded file.
            width = w;
            height = h;
            m_pixels = pixels;
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Decode(data);
        /// <summary>
        /// markNonReadable is ignored: the pixels stay readable, where Unity would drop the CPU
        /// copy.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Decode(data);
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodeToPNG();
    }

    public class RenderTexture : Texture
    {
        internal Color m_fill = Color.clear;

        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; Engine.Track(this); }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }

        public static RenderTexture active { get; set; }
        /// <summary>
        /// Every call makes a new texture and ReleaseTemporary does nothing, unlike Unity's pool of
        /// reused temporaries; format, read-write mode and antialiasing are ignored.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
        public bool Create() => true;
        public void Release() { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Nothing is copied, so dest keeps its fill colour, which is all a later ReadPixels from
        /// it returns, where Unity draws source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public Rect rect => textureRect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect, name = texture?.name ?? string.Empty };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) => this.name = name;
        public int fontSize { get; set; } = 14;
    }

    // PNG for the textures: 8-bit RGB or RGBA, not interlaced; a JPEG's size only.
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static byte[] Encode(int width, int height, Color[] pixels)
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(z);
            var png = new MemoryStream();
            png.Write(Signature);
            var header = new byte[13];
            BigEndian(header, 0, width);
            BigEndian(header, 4, height);
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        internal static bool Decode(byte[] data, out int width, out int height, out Color[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (data == null || data.Length < 33 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            int depth = 0, type = 0, interlace = 0;
            var idat = new MemoryStream();
            for (int at = 8; at + 8 <= data.Length;)
            {
                int length = ReadBigEndian(data, at);
                string kind = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                if (length < 0 || at + 12 + length > data.Length) return false;
                if (kind == "IHDR")
                {
                    width = ReadBigEndian(data, at + 8);
                    height = ReadBigEndian(data, at + 12);
                    depth = data[at + 16];
                    type = data[at + 17];
                    interlace = data[at + 20];
                }
                else if (kind == "IDAT") idat.Write(data, at + 8, length);
                else if (kind == "IEND") break;
                at += 12 + length;
            }
            int channels = type == 6 ? 4 : type == 2 ? 3 : 0;
            if (depth != 8 || channels == 0 || interlace != 0 || width <= 0 || height <= 0) return false;
            var raw = new MemoryStream();
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            var bytes = raw.ToArray();
            int stride = width * channels;
            if (bytes.Length < (stride + 1) * height) return false;
            var previous = new byte[stride];
            var row = new byte[stride];
            pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                int filter = bytes[y * (stride + 1)];
                Array.Copy(bytes, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= channels ? row[i - channels] : 0, up = previous[i], corner = i >= channels ? previous[i - channels] : 0;
                    int add = filter switch
                    {
                        1 => left,
                        2 => up,
                        3 => (left + up) / 2,
                        4 => Paeth(left, up, corner),
                        _ => 0
                    };
                    row[i] = (byte)(row[i] + add);
                }
                for (int x = 0; x < width; x++)
                    pixels[(height - 1 - y) * width + x] = new Color32(row[x * channels], row[x * channels + 1], row[x * channels + 2], channels == 4 ? row[x * channels + 3] : (byte)255);
                (previous, row) = (row, previous);
            }
            return true;
        }

        // The size from a JPEG's start-of-frame marker.
        internal static bool JpegSize(byte[] data, out int width, out int height)
        {
            width = height = 0;
            if (data == null || data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return false;
            for (int at = 2; at + 9 < data.Length;)
            {
                if (data[at] != 0xFF) return false;
                int marker = data[at + 1];
                int length = data[at + 2] << 8 | data[at + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = data[at + 5] << 8 | data[at + 6];
                    width = data[at + 7] << 8 | data[at + 8];
                    return width > 0 && height > 0;
                }
                at += 2 + length;
            }
            return false;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static void Chunk(Stream png, string kind, byte[] body)
        {
            var head = new byte[8];
            BigEndian(head, 0, body.Length);
            System.Text.Encoding.ASCII.GetBytes(kind, 0, 4, head, 4);
            png.Write(head);
            png.Write(body);
            var crc = new byte[4];
            BigEndian(crc, 0, (int)Crc(head.AsSpan(4).ToArray().Concat(body)));
            png.Write(crc);
        }

        private static uint Crc(IEnumerable<byte> bytes)
        {
            uint c = 0xFFFFFFFF;
            foreach (var b in bytes)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return c ^ 0xFFFFFFFF;
        }

        private static void BigEndian(byte[] to, int at, int value)
        {
            to[at] = (byte)(value >> 24); to[at + 1] = (byte)(value >> 16); to[at + 2] = (byte)(value >> 8); to[at + 3] = (byte)value;
        }

        private static int ReadBigEndian(byte[] from, int at) => from[at] << 24 | from[at + 1] << 16 | from[at + 2] << 8 | from[at + 3];
    }
}
