// Plain stand-in for the Unity engine (part: textures, render textures, sprites, fonts and JPEG encoding),
// written from the project's callers, not Unity's code. Textures hold their pixels bottom row first, as the
// engine's do; EncodeToJPG writes a real JPEG through StbImageWriteSharp.
using System;
using System.IO;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    /// <summary>Base of the textures: a size and sampling settings.</summary>
    public class Texture : Object
    {
        internal int texWidth, texHeight;

        public virtual int width => texWidth;
        public virtual int height => texHeight;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>A texture whose pixels live here, bottom row first.</summary>
    public class Texture2D : Texture
    {
        static Texture2D white;
        internal Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"Texture2D size must be positive, got {width} x {height}");
            texWidth = width;
            texHeight = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        public TextureFormat format { get; }

        /// <summary>False after Apply(..., makeNoLongerReadable: true); the pixels are still kept here.</summary>
        public bool isReadable { get; private set; } = true;

        /// <summary>A shared 4 x 4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    Array.Fill(white.pixels, new Color32(255, 255, 255, 255));
                }
                return white;
            }
        }

        int Index(int x, int y)
        {
            // Out-of-range coordinates clamp or wrap as the texture's wrap mode says.
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % texWidth) + texWidth) % texWidth;
                y = ((y % texHeight) + texHeight) % texHeight;
            }
            else
            {
                x = Mathf.Clamp(x, 0, texWidth - 1);
                y = Mathf.Clamp(y, 0, texHeight - 1);
            }
            return y * texWidth + x;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= texWidth || y >= texHeight) return;
            pixels[y * texWidth + x] = color;
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < pixels.Length)
                throw new ArgumentException($"SetPixels32 needs {pixels.Length} colors for a {texWidth} x {texHeight} texture, got {colors.Length}");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public Color32[] GetPixels32(int miplevel) => GetPixels32();

        /// <summary>Uploads the pixels; here it only records that the texture may stop being readable.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        /// <summary>
        /// Copies a rectangle of the active render texture (bottom-left origin) to (destX, destY) in this texture.
        /// With no active render texture the screen is read, and nothing draws to it here: it reads black.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            var sx = Mathf.RoundToInt(source.x);
            var sy = Mathf.RoundToInt(source.y);
            var w = Mathf.RoundToInt(source.width);
            var h = Mathf.RoundToInt(source.height);
            for (var y = 0; y < h; y++)
            {
                var ty = destY + y;
                if (ty < 0 || ty >= texHeight) continue;
                for (var x = 0; x < w; x++)
                {
                    var tx = destX + x;
                    if (tx < 0 || tx >= texWidth) continue;
                    var c = new Color32(0, 0, 0, 255);
                    if (from != null)
                    {
                        var fx = sx + x;
                        var fy = sy + y;
                        if (fx >= 0 && fy >= 0 && fx < from.width && fy < from.height) c = from.Pixels[fy * from.width + fx];
                    }
                    pixels[ty * texWidth + tx] = c;
                }
            }
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            pixels = new Color32[0];
            texWidth = texHeight = 0;
        }
    }

    /// <summary>The engine's image encoders, as extension methods on Texture2D.</summary>
    public static class ImageConversion
    {
        /// <summary>A baseline JPEG of the texture's colour (alpha dropped), top row first as image files are.</summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            int w = tex.width, h = tex.height;
            var rgb = new byte[w * h * 3];
            for (var y = 0; y < h; y++)
            {
                // The engine's rows run bottom-up; an image file's run top-down.
                var src = (h - 1 - y) * w;
                var dst = y * w * 3;
                for (var x = 0; x < w; x++)
                {
                    var c = tex.pixels[src + x];
                    rgb[dst + x * 3] = c.r;
                    rgb[dst + x * 3 + 1] = c.g;
                    rgb[dst + x * 3 + 2] = c.b;
                }
            }
            using var stream = new MemoryStream();
            new ImageWriter().WriteJpg(rgb, w, h, ColorComponents.RedGreenBlue, stream, Mathf.Clamp(quality, 1, 100));
            return stream.ToArray();
        }
    }

    /// <summary>A texture cameras render into; its pixels are kept here, bottom row first.</summary>
    public class RenderTexture : Texture
    {
        Color32[] buffer;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"RenderTexture size must be positive, got {width} x {height}");
            texWidth = width;
            texHeight = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        /// <summary>The render texture ReadPixels reads from; null means the screen.</summary>
        public static RenderTexture active { get; set; }

        internal Color32[] Pixels => buffer ??= new Color32[texWidth * texHeight];

        internal void Fill(Color32 color) => Array.Fill(Pixels, color);

        public bool Create() { _ = Pixels; return true; }
        public void Release() => buffer = null;

        /// <summary>A render texture for a short use; give it back with ReleaseTemporary.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default,
            int antiAliasing = 1) =>
            new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            temp.Release();
            DestroyImmediate(temp);
        }
    }

    /// <summary>A rectangle of a texture with a pivot and a pixels-per-unit scale.</summary>
    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>The pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>The sprite's box in its own units, the pivot at the origin.</summary>
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }

        /// <summary>A sprite over the rect of the texture; the pivot is given normalised (0..1 of the rect).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (pixelsPerUnit <= 0f) throw new ArgumentException("pixelsPerUnit must be positive");
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
            };
        }
    }

    /// <summary>A font by name; no glyphs are loaded.</summary>
    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; private set; }

        /// <summary>A few plain names, as a machine with the common free fonts would list them.</summary>
        public static string[] GetOSInstalledFontNames() =>
            new[] { "DejaVu Sans", "DejaVu Sans Mono", "DejaVu Serif", "Liberation Mono", "Liberation Sans" };

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) =>
            CreateDynamicFontFromOSFont(new[] { fontname }, size);

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "") { fontNames = fontnames ?? new string[0], fontSize = size };
    }
}
