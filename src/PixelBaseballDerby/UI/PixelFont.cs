using System.Collections.Generic;

namespace PixelBaseballDerby.UI
{
    /// <summary>
    /// The 3 x 5 pixel font the field and the HUD stamp their text with.
    /// </summary>
    public static class PixelFont
    {
        /// <summary>
        /// The pattern of a character without a glyph, so unknown characters leave a gap instead
        /// of breaking the line.
        /// </summary>
        private const string Blank = "...............";

        // Each glyph is written as its five rows of three, top row first, so the table reads like
        // the letters it draws.
        private static readonly Dictionary<char, string> Glyphs = new Dictionary<char, string>
        {
            ['0'] = Rows("XXX", "X.X", "X.X", "X.X", "XXX"),
            ['1'] = Rows(".X.", "XX.", ".X.", ".X.", "XXX"),
            ['2'] = Rows("XXX", "..X", "XXX", "X..", "XXX"),
            ['3'] = Rows("XXX", "..X", ".XX", "..X", "XXX"),
            ['4'] = Rows("X.X", "X.X", "XXX", "..X", "..X"),
            ['5'] = Rows("XXX", "X..", "XXX", "..X", "XXX"),
            ['6'] = Rows("XXX", "X..", "XXX", "X.X", "XXX"),
            ['7'] = Rows("XXX", "..X", ".X.", ".X.", ".X."),
            ['8'] = Rows("XXX", "X.X", "XXX", "X.X", "XXX"),
            ['9'] = Rows("XXX", "X.X", "XXX", "..X", "XXX"),

            ['A'] = Rows(".X.", "X.X", "XXX", "X.X", "X.X"),
            ['B'] = Rows("XX.", "X.X", "XX.", "X.X", "XX."),
            ['C'] = Rows(".XX", "X..", "X..", "X..", ".XX"),
            ['D'] = Rows("XX.", "X.X", "X.X", "X.X", "XX."),
            ['E'] = Rows("XXX", "X..", "XX.", "X..", "XXX"),
            ['F'] = Rows("XXX", "X..", "XX.", "X..", "X.."),
            ['G'] = Rows(".XX", "X..", "X.X", "X.X", ".XX"),
            ['H'] = Rows("X.X", "X.X", "XXX", "X.X", "X.X"),
            ['I'] = Rows("XXX", ".X.", ".X.", ".X.", "XXX"),
            ['J'] = Rows("..X", "..X", "..X", "X.X", ".X."),
            ['K'] = Rows("X.X", "X.X", "XX.", "X.X", "X.X"),
            ['L'] = Rows("X..", "X..", "X..", "X..", "XXX"),
            ['M'] = Rows("X.X", "XXX", "XXX", "X.X", "X.X"),
            ['N'] = Rows("XX.", "X.X", "X.X", "X.X", "X.X"),
            ['O'] = Rows(".X.", "X.X", "X.X", "X.X", ".X."),
            ['P'] = Rows("XX.", "X.X", "XX.", "X..", "X.."),
            ['Q'] = Rows(".X.", "X.X", "X.X", "XX.", ".XX"),
            ['R'] = Rows("XX.", "X.X", "XX.", "X.X", "X.X"),
            ['S'] = Rows(".XX", "X..", ".X.", "..X", "XX."),
            ['T'] = Rows("XXX", ".X.", ".X.", ".X.", ".X."),
            ['U'] = Rows("X.X", "X.X", "X.X", "X.X", "XXX"),
            ['V'] = Rows("X.X", "X.X", "X.X", "X.X", ".X."),
            ['W'] = Rows("X.X", "X.X", "XXX", "XXX", "X.X"),
            ['X'] = Rows("X.X", "X.X", ".X.", "X.X", "X.X"),
            ['Y'] = Rows("X.X", "X.X", ".X.", ".X.", ".X."),
            ['Z'] = Rows("XXX", "..X", ".X.", "X..", "XXX"),

            [' '] = Blank,
            ['.'] = Rows("...", "...", "...", "...", ".X."),
            [','] = Rows("...", "...", "...", ".X.", "X.."),
            ['!'] = Rows(".X.", ".X.", ".X.", "...", ".X."),
            ['?'] = Rows("XX.", "..X", ".X.", "...", ".X."),
            [':'] = Rows("...", ".X.", "...", ".X.", "..."),
            ['-'] = Rows("...", "...", "XXX", "...", "..."),
            ['+'] = Rows("...", ".X.", "XXX", ".X.", "..."),
            ['/'] = Rows("..X", "..X", ".X.", "X..", "X.."),
            ['\''] = Rows(".X.", ".X.", "...", "...", "..."),
            ['%'] = Rows("X.X", "..X", ".X.", "X..", "X.X"),
            ['('] = Rows("..X", ".X.", ".X.", ".X.", "..X"),
            [')'] = Rows("X..", ".X.", ".X.", ".X.", "X.."),
        };

        /// <summary>
        /// The glyph of a character as 15 characters, five rows of three with the top row first,
        /// 'X' for a lit cell and '.' for an unlit one. Lower-case letters share the upper-case
        /// glyphs; a character without a glyph gives an all-unlit pattern.
        /// </summary>
        public static string Pattern(char c)
        {
            return Glyphs.TryGetValue(char.ToUpperInvariant(c), out string pattern) ? pattern : Blank;
        }

        private static string Rows(string top, string second, string middle, string fourth, string bottom)
            => top + second + middle + fourth + bottom;
    }
}
