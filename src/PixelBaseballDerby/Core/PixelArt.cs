using UnityEngine;

namespace PixelBaseballDerby.Core
{
    /// <summary>
    /// Pixel sprite construction from small ASCII grids and raw pixel buffers.
    /// </summary>
    public static class PixelArt
    {
        /// <summary>
        /// One world unit equals one texel, so sprite sizes in pixels map straight to world units
        /// and Snap lands on whole texels.
        /// </summary>
        public const float PixelsPerUnit = 1f;

        /// <summary>
        /// Creates an RGBA texture with point filtering and clamped edges.
        /// </summary>
        public static Texture2D CreateTexture(int width, int height)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            // Point filtering keeps hard pixel edges; bilinear would blur neighbouring texels
            // together.
            texture.filterMode = FilterMode.Point;
            // Clamp stops the opposite edge bleeding in when sampling at the border.
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }

        /// <summary>
        /// Wraps a whole texture in a full-rect sprite at the game's PPU.
        /// </summary>
        public static Sprite CreateSprite(Texture2D texture, Vector2 pivot)
        {
            Rect rect = new Rect(0f, 0f, texture.width, texture.height);
            return Sprite.Create(texture, rect, pivot, PixelsPerUnit, 0u, SpriteMeshType.FullRect);
        }

        /// <summary>
        /// Builds a sprite from ASCII rows, top row first.
        /// </summary>
        public static Sprite FromPattern(string[] rows, RetroPalette palette, Vector2 pivot)
        {
            int height = rows.Length;
            int width = 0;
            for (int i = 0; i < rows.Length; i++)
            {
                width = Mathf.Max(width, rows[i].Length);
            }

            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                string row = rows[y];
                // Texture rows start at the bottom, so the first text row is written to the top
                // texture row.
                int flipped = height - 1 - y;
                for (int x = 0; x < width; x++)
                {
                    // Short rows are padded with transparency up to the widest row, so ragged
                    // grids are allowed.
                    char code = x < row.Length ? row[x] : RetroPalette.TransparentCode;
                    pixels[(flipped * width) + x] = palette.FromCode(code);
                }
            }

            return FromPixels(pixels, width, height, pivot);
        }

        /// <summary>
        /// Builds a filled disc without needing a source asset.
        /// </summary>
        public static Sprite Disc(int diameter, Color32 color)
        {
            Color32[] pixels = new Color32[diameter * diameter];
            float radius = diameter * 0.5f;
            // The extra 0.25 widens the circle slightly so edge pixels whose centres sit just
            // outside still fill; with diameter 8, radius 4 gives threshold 16.25.
            float threshold = (radius * radius) + 0.25f;
            for (int y = 0; y < diameter; y++)
            {
                for (int x = 0; x < diameter; x++)
                {
                    float dx = (x + 0.5f) - radius;
                    float dy = (y + 0.5f) - radius;
                    // At diameter 1 or 2 every pixel is filled, since a circle test would leave
                    // too few pixels for a visible dot.
                    bool inside = diameter <= 2 || (dx * dx) + (dy * dy) <= threshold;
                    pixels[(y * diameter) + x] = inside ? color : new Color32(0, 0, 0, 0);
                }
            }

            // Disc and Block pivot at the bottom-left corner, not the centre.
            return FromPixels(pixels, diameter, diameter, Vector2.zero);
        }

        /// <summary>
        /// Solid rectangle sprite.
        /// </summary>
        public static Sprite Block(int width, int height, Color32 color)
        {
            Color32[] pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = color;
            }

            return FromPixels(pixels, width, height, Vector2.zero);
        }

        /// <summary>
        /// Uploads a finished pixel buffer and wraps it in a sprite.
        /// </summary>
        public static Sprite FromPixels(Color32[] pixels, int width, int height, Vector2 pivot)
        {
            Texture2D texture = CreateTexture(width, height);
            texture.SetPixels32(pixels);
            // Passing true marks the texture no longer readable and frees the CPU copy, so these
            // pixels cannot be read back or edited afterwards.
            texture.Apply(false, true);
            return CreateSprite(texture, pivot);
        }

        /// <summary>
        /// Snaps a world position to the nearest integer pixel.
        /// </summary>
        public static Vector3 Snap(float x, float y)
        {
            // Rounding to whole units keeps sprites on the texel grid because PixelsPerUnit is 1.
            return new Vector3(Mathf.Round(x), Mathf.Round(y), 0f);
        }
    }
}
