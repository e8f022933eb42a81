// Plain stand-in for the Unity engine (part: IMGUI styles, content and skin), written from the project's
// callers, not Unity's code. Text is measured with a simple fixed-width metric, so sizes are stable and plain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextClipping { Overflow, Clip, Ellipsis }

    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    /// <summary>Offsets on the four sides of a rect (padding, margin, border).</summary>
    [Serializable]
    public class RectOffset
    {
        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;

        /// <summary>The rect grown by the offsets.</summary>
        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
        /// <summary>The rect shrunk by the offsets.</summary>
        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);

        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    /// <summary>How a style draws in one state: its text colour and background.</summary>
    [Serializable]
    public class GUIStyleState
    {
        public Color textColor { get; set; } = new Color(0.9f, 0.9f, 0.9f, 1f);
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];

        internal GUIStyleState Copy() => new GUIStyleState
        {
            textColor = textColor, background = background, scaledBackgrounds = (Texture2D[])scaledBackgrounds.Clone(),
        };
    }

    /// <summary>What a control shows: text, an optional image and a tooltip.</summary>
    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
        public GUIContent(GUIContent src) { text = src?.text ?? ""; image = src?.image; tooltip = src?.tooltip ?? ""; }

        string contentText = "";
        public string text { get => contentText; set => contentText = value ?? ""; }
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";

        /// <summary>No text and no image. A fresh one each time, so a caller cannot change the shared one.</summary>
        public static GUIContent none => new GUIContent("");

        public override string ToString() => text;
    }

    /// <summary>How a control looks and how big its content makes it.</summary>
    [Serializable]
    public class GUIStyle
    {
        public GUIStyle() { }

        /// <summary>A copy of another style, with its own states and offsets.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        string styleName = "";
        public string name { get => styleName; set => styleName = value ?? ""; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();

        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();

        public Font font { get; set; }
        /// <summary>0 means the default size (13).</summary>
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        /// <summary>The height of one line of text in this style.</summary>
        public float lineHeight => GUIText.LineHeight(this);

        /// <summary>A style that draws nothing and has no padding.</summary>
        public static GUIStyle none => new GUIStyle { name = "none", stretchWidth = false };

        /// <summary>The size the content needs on one line per text line, padding included.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = GUIText.Lines(GUIText.Visible(content?.text ?? "", richText));
            var w = lines.Max(l => l.Length) * GUIText.CharWidth(this) + padding.horizontal;
            var h = lines.Length * lineHeight + padding.vertical;
            if (content?.image != null)
            {
                w += content.image.width;
                h = Mathf.Max(h, content.image.height + padding.vertical);
            }
            return new Vector2(fixedWidth > 0f ? fixedWidth : Mathf.Ceil(w), fixedHeight > 0f ? fixedHeight : Mathf.Ceil(h));
        }

        /// <summary>The height the content needs at that width, wrapped when the style wraps words.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            var text = GUIText.Visible(content?.text ?? "", richText);
            var lines = wordWrap ? GUIText.WrappedLineCount(text, width - padding.horizontal, GUIText.CharWidth(this)) : GUIText.Lines(text).Length;
            return Mathf.Ceil(lines * lineHeight + padding.vertical);
        }

        /// <summary>A style of the current skin by name, as the engine allows a string where a style is asked.</summary>
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);

        public override string ToString() => $"GUIStyle '{name}'";
    }

    /// <summary>The styles every control uses by default.</summary>
    public class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle textArea { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle scrollView { get; set; } = new GUIStyle();
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle();
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalSlider { get; set; } = new GUIStyle();
        public GUIStyle verticalSliderThumb { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];

        IEnumerable<GUIStyle> All() => new[]
        {
            box, label, textField, textArea, button, toggle, window, scrollView, horizontalSlider, horizontalSliderThumb,
            verticalSlider, verticalSliderThumb, horizontalScrollbar, verticalScrollbar,
        }.Concat(customStyles ?? new GUIStyle[0]).Where(s => s != null);

        public GUIStyle FindStyle(string styleName) =>
            All().FirstOrDefault(s => string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase));

        /// <summary>The style of that name; a missing one is reported and a plain style given instead.</summary>
        public GUIStyle GetStyle(string styleName)
        {
            var s = FindStyle(styleName);
            if (s != null) return s;
            Debug.LogWarning($"Unable to find style '{styleName}' in skin '{name}'");
            return GUIStyle.none;
        }

        /// <summary>The stand-in's own default skin: plain sizes for a 13 px font.</summary>
        internal static GUISkin CreateDefault()
        {
            GUIStyle Make(string n, RectOffset padding, RectOffset margin, TextAnchor anchor = TextAnchor.UpperLeft) =>
                new GUIStyle { name = n, padding = padding, margin = margin, alignment = anchor };
            var skin = new GUISkin { name = "Default" };
            skin.label = Make("label", new RectOffset(2, 2, 1, 1), new RectOffset(4, 4, 2, 2));
            skin.label.richText = true;
            skin.button = Make("button", new RectOffset(6, 6, 2, 2), new RectOffset(4, 4, 2, 2), TextAnchor.MiddleCenter);
            skin.box = Make("box", new RectOffset(4, 4, 4, 4), new RectOffset(4, 4, 4, 4), TextAnchor.UpperCenter);
            skin.toggle = Make("toggle", new RectOffset(18, 2, 1, 1), new RectOffset(4, 4, 2, 2));
            skin.textField = Make("textfield", new RectOffset(3, 3, 2, 2), new RectOffset(4, 4, 2, 2));
            skin.textField.clipping = TextClipping.Clip;
            skin.textArea = Make("textarea", new RectOffset(3, 3, 2, 2), new RectOffset(4, 4, 2, 2));
            skin.textArea.wordWrap = true;
            skin.textArea.clipping = TextClipping.Clip;
            skin.window = Make("window", new RectOffset(8, 8, 20, 8), new RectOffset(0, 0, 0, 0), TextAnchor.UpperCenter);
            skin.window.stretchHeight = true;
            skin.scrollView = Make("scrollview", new RectOffset(0, 0, 0, 0), new RectOffset(0, 0, 0, 0));
            skin.scrollView.stretchHeight = true;
            skin.horizontalSlider = Make("horizontalslider", new RectOffset(0, 0, 0, 0), new RectOffset(4, 4, 4, 4));
            skin.horizontalSliderThumb = Make("horizontalsliderthumb", new RectOffset(7, 7, 0, 0), new RectOffset(0, 0, 0, 0));
            skin.verticalSlider = Make("verticalslider", new RectOffset(0, 0, 0, 0), new RectOffset(4, 4, 4, 4));
            skin.verticalSliderThumb = Make("verticalsliderthumb", new RectOffset(0, 0, 7, 7), new RectOffset(0, 0, 0, 0));
            skin.horizontalScrollbar = Make("horizontalscrollbar", new RectOffset(0, 0, 0, 0), new RectOffset(4, 4, 1, 4));
            skin.verticalScrollbar = Make("verticalscrollbar", new RectOffset(0, 0, 0, 0), new RectOffset(1, 4, 4, 4));
            return skin;
        }
    }

    /// <summary>The stand-in's text metric: every character is the same width, lines a fixed height.</summary>
    internal static class GUIText
    {
        public const int DefaultFontSize = 13;

        static readonly Regex RichTag = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        static int Size(GUIStyle s) => s != null && s.fontSize > 0 ? s.fontSize : DefaultFontSize;

        public static float CharWidth(GUIStyle s)
        {
            var w = Size(s) * 0.55f;
            return s != null && (s.fontStyle == FontStyle.Bold || s.fontStyle == FontStyle.BoldAndItalic) ? w * 1.06f : w;
        }

        public static float LineHeight(GUIStyle s) => Mathf.Round(Size(s) * 1.35f);

        /// <summary>The text as shown: rich-text tags are not drawn.</summary>
        public static string Visible(string text, bool richText) => richText ? RichTag.Replace(text, "") : text;

        public static string[] Lines(string text) => text.Replace("\r\n", "\n").Split('\n');

        /// <summary>How many lines the text takes when wrapped at word boundaries to that width.</summary>
        public static int WrappedLineCount(string text, float width, float charWidth)
        {
            var perLine = Math.Max(1, (int)(width / charWidth));
            var count = 0;
            foreach (var paragraph in Lines(text))
            {
                var used = 0;
                var lines = 1;
                foreach (var word in paragraph.Split(' '))
                {
                    var len = word.Length;
                    var need = used == 0 ? len : used + 1 + len;
                    if (need <= perLine) { used = need; continue; }
                    if (used > 0) lines++;
                    // A word longer than a line is broken across lines.
                    while (len > perLine) { len -= perLine; lines++; }
                    used = len;
                }
                count += lines;
            }
            return Math.Max(1, count);
        }

        /// <summary>The text on one line for the screen description: newlines shown as \n, long text shortened.</summary>
        public static string Summary(string text, int max = 120)
        {
            text ??= "";
            var sb = new StringBuilder();
            foreach (var c in text.Length > max ? text.Substring(0, max) : text)
                sb.Append(c == '\n' ? "\\n" : c == '\r' ? "" : c == '\t' ? "\\t" : c.ToString());
            if (text.Length > max) sb.Append($"… ({text.Length} chars)");
            return sb.ToString();
        }
    }
}
