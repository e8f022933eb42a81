using System;
using UnityEngine;

namespace PixelBaseballDerby.Core
{
    /// <summary>
    /// A three-shade NES-style palette plus an outline. Sprite grids reference these
    /// codes so every object shares one locked color look.
    /// </summary>
    [Serializable]
    public sealed class RetroPalette
    {
        /// <summary>
        /// Transparent pixel in a sprite grid.
        /// </summary>
        public const char TransparentCode = '.';

        /// <summary>
        /// Outline / backdrop code.
        /// </summary>
        public const char BackgroundCode = 'k';

        /// <summary>
        /// Deep shade code.
        /// </summary>
        public const char DarkCode = 'd';

        /// <summary>
        /// Mid tone code.
        /// </summary>
        public const char MidCode = 'g';

        /// <summary>
        /// Highlight code.
        /// </summary>
        public const char BrightCode = 'G';

        /// <summary>
        /// Serialized so the shades can be changed per asset; the defaults give black plus three
        /// greens.
        /// </summary>
        [SerializeField]
        private Color32 _background = new Color32(0, 0, 0, 255);

        [SerializeField]
        private Color32 _dark = new Color32(16, 64, 24, 255);

        [SerializeField]
        private Color32 _mid = new Color32(48, 148, 56, 255);

        [SerializeField]
        private Color32 _bright = new Color32(140, 255, 100, 255);

        /// <summary>
        /// Outline color.
        /// </summary>
        public Color32 Background => _background;

        /// <summary>
        /// Deepest shade.
        /// </summary>
        public Color32 Dark => _dark;

        /// <summary>
        /// Mid shade.
        /// </summary>
        public Color32 Mid => _mid;

        /// <summary>
        /// Highlight shade.
        /// </summary>
        public Color32 Bright => _bright;

        /// <summary>
        /// Resolves one grid code to a color; unknown codes are transparent.
        /// </summary>
        public Color32 FromCode(char code)
        {
            // Codes are case-sensitive: 'g' is mid tone and 'G' is highlight.
            switch (code)
            {
                case BackgroundCode:
                    return _background;
                case DarkCode:
                    return _dark;
                case MidCode:
                    return _mid;
                case BrightCode:
                    return _bright;
                // Any other character, including '.', resolves to fully transparent black, so a
                // typo in a grid shows up as a hole rather than an error.
                default:
                    return new Color32(0, 0, 0, 0);
            }
        }
    }
}
