// Plain stand-in for the Unity engine (part: the screen), written from the project's callers, not Unity's code.
// EngineScreen is the stand-in's window: its size, and what the last frame's IMGUI drew, one control a line,
// so the runner can print it and aim clicks at controls by their text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>The game window's size and a description of what the last frame drew.</summary>
    public static class EngineScreen
    {
        static List<Control> last = new List<Control>();

        static EngineScreen()
        {
            Width = 1280;
            Height = 720;
            var setting = Environment.GetEnvironmentVariable("ASHGRID_SCREEN");
            if (string.IsNullOrWhiteSpace(setting)) return;
            var parts = setting.ToLowerInvariant().Split('x', '×', ',', ' ');
            if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h) && w > 0 && h > 0)
            {
                Width = w;
                Height = h;
            }
            else Console.WriteLine($"ASHGRID_SCREEN='{setting}' is not WIDTHxHEIGHT (for example 1600x900); using 1280x720");
        }

        /// <summary>The window's width in pixels (1280, or the ASHGRID_SCREEN setting).</summary>
        public static int Width { get; private set; }
        /// <summary>The window's height in pixels (720, or the ASHGRID_SCREEN setting).</summary>
        public static int Height { get; private set; }

        /// <summary>The frame whose drawing Controls describes.</summary>
        public static int Frame { get; private set; }

        /// <summary>What the last frame's Repaint drew, in drawing order.</summary>
        public static IReadOnlyList<Control> Controls => last;

        internal static void Publish(List<Control> controls)
        {
            last = controls ?? new List<Control>();
            Frame = Time.frameCount;
        }

        /// <summary>One drawn control, with its rect in screen GUI pixels (from the top-left corner).</summary>
        public sealed class Control
        {
            /// <summary>label, box, texture, button, toggle, toolbar, textfield, password, textarea, scrollview, window.</summary>
            public string Kind { get; internal set; }
            public Rect Rect { get; internal set; }
            /// <summary>The part of Rect not clipped by its window or scroll view.</summary>
            public Rect Visible { get; internal set; }
            /// <summary>The text shown; for a toolbar its selected option, for a field its contents (masked for a password).</summary>
            public string Text { get; internal set; }
            /// <summary>The GUI.SetNextControlName name of a field, or null.</summary>
            public string Name { get; internal set; }
            public bool Enabled { get; internal set; }
            /// <summary>Whether a field has the keyboard.</summary>
            public bool Focused { get; internal set; }
            /// <summary>A toggle's state; null for other kinds.</summary>
            public bool? On { get; internal set; }
            /// <summary>A toolbar's options, selected index and each option's rect.</summary>
            public string[] Options { get; internal set; }
            public int Selected { get; internal set; } = -1;
            public Rect[] Segments { get; internal set; }
            /// <summary>The id of the window it is drawn in (0 for none); for a window, its own id.</summary>
            public int Window { get; internal set; }
            public int WindowId { get; internal set; }
            public Vector2 ScrollPosition { get; internal set; }
            public Vector2 ContentSize { get; internal set; }
            public Color Color { get; internal set; } = Color.white;
            public int Order { get; internal set; }

            public bool InView => Visible.width > 0f && Visible.height > 0f;

            public bool Interactive => Kind == "button" || Kind == "toggle" || Kind == "toolbar" || Kind == "textfield"
                                       || Kind == "password" || Kind == "textarea";

            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.Append(Kind.PadRight(10)).Append(' ').Append(FormatRect(Rect).PadRight(20));
                switch (Kind)
                {
                    case "toolbar":
                        sb.Append(' ').Append(string.Join(" | ", Options.Select((o, i) => i == Selected ? "[" + o + "]" : o)));
                        break;
                    case "toggle":
                        sb.Append(On == true ? " [x] " : " [ ] ").Append('"').Append(GUIText.Summary(Text)).Append('"');
                        break;
                    case "textfield":
                    case "password":
                    case "textarea":
                        if (Name != null) sb.Append(" name=").Append(Name);
                        if (Focused) sb.Append(" (focused)");
                        sb.Append(" \"").Append(GUIText.Summary(Text)).Append('"');
                        break;
                    case "scrollview":
                        sb.Append($" scroll {ScrollPosition.y:0}/{Mathf.Max(0f, ContentSize.y - Rect.height):0} of content {ContentSize.x:0}x{ContentSize.y:0}");
                        break;
                    case "window":
                        sb.Append(" #").Append(WindowId);
                        if (Text.Length > 0) sb.Append(" \"").Append(GUIText.Summary(Text)).Append('"');
                        break;
                    default:
                        if (Text.Length > 0) sb.Append(" \"").Append(GUIText.Summary(Text)).Append('"');
                        break;
                }
                if (!Enabled) sb.Append(" (disabled)");
                if (!InView) sb.Append(" (out of view)");
                else if (Kind != "window" && (Visible.width < Rect.width - 0.5f || Visible.height < Rect.height - 0.5f)) sb.Append(" (partly hidden)");
                return sb.ToString();
            }
        }

        public static string FormatRect(Rect r) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0},{1:0} {2:0}x{3:0})", r.x, r.y, r.width, r.height);

        /// <summary>
        /// What the last frame drew, one control a line: kind, rect (x,y width x height, from the top-left), text;
        /// a toggle's state, a toolbar's options with the selected one in brackets, a field's contents.
        /// Controls inside a window are indented under it.
        /// </summary>
        public static string Describe()
        {
            var sb = new StringBuilder();
            sb.Append($"screen {Width}x{Height} · frame {Frame} · cursor {Cursor.lockState}{(Cursor.visible ? "" : ", hidden")}");
            var focused = last.FirstOrDefault(c => c.Focused);
            sb.Append(" · keyboard: ").Append(focused != null ? (focused.Name ?? focused.Kind) : GUIUtility.keyboardControl != 0 ? "a control not drawn" : "game");
            sb.Append('\n');
            if (last.Count == 0) sb.Append("(nothing drawn)\n");
            foreach (var c in last)
            {
                if (c.Kind == "scrollview" && c.ContentSize.y <= c.Rect.height + 0.5f) continue;
                sb.Append(c.Window != 0 && c.Kind != "window" ? "  " : "").Append(c).Append('\n');
            }
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>A control to click: the control, the toolbar option (or -1) and the point to click.</summary>
        public sealed class Target
        {
            public Control Control { get; internal set; }
            public int Option { get; internal set; } = -1;
            public string Text { get; internal set; }
            public Rect Rect { get; internal set; }
            public Rect Visible { get; internal set; }
            public bool InView => Visible.width > 0f && Visible.height > 0f;
            /// <summary>The centre of the visible part.</summary>
            public Vector2 Point => Visible.center;

            public override string ToString() =>
                (Option >= 0 ? $"toolbar option \"{Text}\"" : $"{Control.Kind} \"{GUIText.Summary(Text, 60)}\"") + " " + FormatRect(Rect);
        }

        /// <summary>
        /// The controls of the last frame that text names, best first: an exact text match, then a field's name,
        /// then text that starts with it (case-insensitive after case-sensitive; leading spaces ignored); controls
        /// one can click come before labels, those in view before hidden ones, then drawing order.
        /// </summary>
        public static List<Target> FindAll(string text)
        {
            text = (text ?? "").Trim();
            var found = new List<(Target t, int score, int order)>();
            foreach (var c in last)
            {
                if (c.Kind == "scrollview" || c.Kind == "texture") continue;
                if (c.Kind == "toolbar")
                {
                    for (var i = 0; i < c.Options.Length; i++)
                    {
                        var s = Score(c.Options[i], null, text);
                        if (s >= 0)
                            found.Add((new Target { Control = c, Option = i, Text = c.Options[i], Rect = c.Segments[i], Visible = GUIState.Intersect(c.Segments[i], c.Visible) }, s, c.Order));
                    }
                    continue;
                }
                var score = Score(c.Text, c.Name, text);
                if (score >= 0) found.Add((new Target { Control = c, Text = c.Text, Rect = c.Rect, Visible = c.Visible }, score, c.Order));
            }
            return found
                .OrderBy(x => x.score)
                .ThenBy(x => x.t.Control.Interactive ? 0 : 1)
                .ThenBy(x => x.t.InView ? 0 : 1)
                .ThenBy(x => x.order)
                .Select(x => x.t)
                .ToList();
        }

        /// <summary>The innermost scroll view of the last frame whose content holds the control, or null.</summary>
        public static Control ScrollViewOf(Control control)
        {
            if (control == null) return null;
            var centre = control.Rect.center;
            return last.Where(v => v.Kind == "scrollview" && v.Order < control.Order && v.Window == control.Window)
                .Where(v => new Rect(v.Rect.position - v.ScrollPosition, Vector2.Max(v.ContentSize, v.Rect.size)).Contains(centre))
                .OrderByDescending(v => v.Order)
                .FirstOrDefault();
        }

        /// <summary>
        /// How far to scroll (positive towards the end) to bring the control into its scroll view, and the view;
        /// 0 when it is in view or in no scroll view.
        /// </summary>
        public static float ScrollNeeded(Control control, out Control view)
        {
            view = ScrollViewOf(control);
            if (view == null) return 0f;
            var r = control.Rect;
            var v = view.Visible.height > 0f ? view.Visible : view.Rect;
            if (r.y < v.y) return r.y - v.y;
            if (r.yMax > v.yMax) return Mathf.Min(r.y - v.y, r.yMax - v.yMax);
            return 0f;
        }

        static int Score(string controlText, string name, string wanted)
        {
            var t = (controlText ?? "").TrimStart();
            if (wanted.Length == 0) return -1;
            if (t == wanted) return 0;
            if (string.Equals(t, wanted, StringComparison.OrdinalIgnoreCase)) return 1;
            if (name != null && string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase)) return 2;
            if (t.StartsWith(wanted, StringComparison.Ordinal)) return 3;
            if (t.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)) return 4;
            return -1;
        }
    }
}
