// Plain stand-in for the Unity engine (part: the runner's input and screen commands), written from the
// project's callers, not Unity's code. Each command queues input through EngineInput and runs the frames it
// takes; `screen` prints what the last frame drew (EngineScreen).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Runner
{
    public static partial class Program
    {
        static partial void AddInputCommands(Dictionary<string, Func<string, bool>> table)
        {
            table["press"] = rest =>
            {
                // One frame down, then one frame up; "ctrl+enter" presses keys together.
                EngineInput.Press(Required(rest, "press KEY (for example: press backquote, press ctrl+enter)"));
                EngineLoop.Frame();
                EngineLoop.Frame();
                return true;
            };
            table["hold"] = rest =>
            {
                var parts = Split(rest, 2, "hold KEY SECONDS");
                var seconds = Number(parts[1]);
                EngineInput.KeyDown(parts[0]);
                EngineLoop.RunFor(seconds);
                EngineInput.KeyUp(parts[0]);
                EngineLoop.Frame();
                return true;
            };
            table["mouse"] = rest =>
            {
                // The input system's sense: x right, y up; it is also the look delta of the frame.
                var parts = Split(rest, 2, "mouse DX DY");
                EngineInput.MouseMove(Number(parts[0]), Number(parts[1]));
                EngineLoop.Frame();
                return true;
            };
            table["click"] = rest =>
            {
                if (rest.Length == 0)
                {
                    EngineInput.MouseClick();
                    EngineLoop.Frame();
                    EngineLoop.Frame();
                    return true;
                }
                var target = Aim("click", rest);
                if (target == null) return true;
                Console.WriteLine($"click: {target}");
                var p = target.Point;
                EngineInput.MouseClick(p.x, p.y);
                EngineLoop.Frame();
                EngineLoop.Frame();
                return true;
            };
            table["point"] = rest =>
            {
                var target = Aim("point", Required(rest, "point TEXT"));
                if (target == null) return true;
                Console.WriteLine($"point: {target}");
                EngineInput.MouseTo(target.Point.x, target.Point.y);
                EngineLoop.Frame();
                return true;
            };
            table["drag"] = rest =>
            {
                // Screen pixels as `screen` prints rects: x right, y down; the left button is held throughout.
                var parts = Split(rest, 2, "drag DX DY");
                float dx = Number(parts[0]), dy = Number(parts[1]);
                const int steps = 4;
                EngineInput.MouseDown();
                EngineLoop.Frame();
                for (var i = 0; i < steps; i++)
                {
                    EngineInput.MouseMove(dx / steps, -dy / steps);
                    EngineLoop.Frame();
                }
                EngineInput.MouseUp();
                EngineLoop.Frame();
                return true;
            };
            table["scroll"] = rest =>
            {
                // The wheel at the pointer (or over the control TEXT names): positive scrolls towards the end.
                var space = rest.IndexOf(' ');
                var amount = Number(space < 0 ? Required(rest, "scroll DY [TEXT]") : rest.Substring(0, space));
                if (space >= 0)
                {
                    var target = Aim("scroll", rest.Substring(space + 1).Trim(), allowHidden: true);
                    if (target == null) return true;
                    // Over the scroll view that holds the control, whether or not the control shows.
                    var view = EngineScreen.ScrollViewOf(target.Control);
                    var over = view != null ? view.Visible : target.Control.Visible;
                    if (over.width <= 0f || over.height <= 0f) over = target.Rect;
                    EngineInput.MouseTo(over.center.x, over.center.y);
                }
                EngineInput.Scroll(amount);
                EngineLoop.Frame();
                return true;
            };
            table["type"] = rest =>
            {
                // The two characters \n type Enter, \t Tab and \\ a backslash.
                EngineInput.Type(Unescape(rest));
                EngineLoop.Frame();
                return true;
            };
            table["clipboard"] = rest =>
            {
                if (rest.Length > 0) GUIUtility.systemCopyBuffer = Unescape(rest);
                else Console.WriteLine($"clipboard: \"{GUIUtility.systemCopyBuffer.Replace("\n", "\\n")}\"");
                return true;
            };
            table["help"] = _ =>
            {
                Console.WriteLine(string.Join("\n", new[]
                {
                    "wait SECONDS          run that much game time",
                    "press KEY             one frame down, then up (KEY: backquote or `, f2, escape or esc, t, space, w, a, s, d, e,",
                    "                      up, down, left, right, shift, enter, ctrl, cmd, tab, backspace, a-z, 0-9; ctrl+enter presses together)",
                    "hold KEY SECONDS      held down while that much game time runs",
                    "mouse DX DY           move the mouse (x right, y up); it is also the look delta",
                    "click                 the left mouse button where the pointer is",
                    "click TEXT [#N]       a click on the control the last frame drew whose text (or field name) starts with TEXT",
                    "point TEXT [#N]       move the pointer onto that control",
                    "drag DX DY            hold the left button and move (screen pixels, y down), then let go",
                    "scroll DY [TEXT]      the mouse wheel (positive scrolls down), over the scroll view holding TEXT if given",
                    "type TEXT             key presses with characters for the focused field (\\n is Enter)",
                    "clipboard [TEXT]      set the clipboard, or print it",
                    "screen                what the last frame drew: kind, rect (x,y wxh from the top-left), text, state",
                    "quit",
                }));
                return true;
            };
            table["screen"] = _ =>
            {
                Console.WriteLine(EngineScreen.Describe());
                var capture = UIFocusCapturesInput();
                if (capture != null) Console.WriteLine($"ui captures input: {(capture.Value ? "yes" : "no")}");
                return true;
            };
        }

        /// <summary>The control of the last frame that TEXT names; says why when there is none to aim at.</summary>
        static EngineScreen.Target Aim(string command, string text, bool allowHidden = false)
        {
            var occurrence = 1;
            var hash = text.LastIndexOf(" #", StringComparison.Ordinal);
            if (hash > 0 && int.TryParse(text.Substring(hash + 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 1)
            {
                occurrence = n;
                text = text.Substring(0, hash).TrimEnd();
            }
            var found = EngineScreen.FindAll(text);
            if (found.Count == 0)
            {
                Console.WriteLine($"{command}: nothing drawn in the last frame has text starting with '{text}' (see `screen`)");
                return null;
            }
            if (occurrence > found.Count)
            {
                Console.WriteLine($"{command}: only {found.Count} control(s) match '{text}'");
                return null;
            }
            var target = found[occurrence - 1];
            if (occurrence == 1 && found.Count > 1 && found[1].Text.TrimStart() == target.Text.TrimStart())
                Console.WriteLine($"{command}: {found.Count} controls match '{text}'; using the first ('{text} #2' picks the next)");
            if (!target.InView && !allowHidden)
            {
                var needed = EngineScreen.ScrollNeeded(target.Control, out var view);
                Console.WriteLine(view != null
                    ? $"{command}: {target} is scrolled out of view; bring it in first: scroll {Mathf.Round(needed)} {text}"
                    : $"{command}: {target} is out of view (outside its window or the screen)");
                return null;
            }
            if (Cursor.lockState == CursorLockMode.Locked && command != "scroll")
            {
                Console.WriteLine($"{command}: the cursor is locked by the game, so the pointer stays in the middle of the screen " +
                                  "(` or F2 frees it for the Agent Brain window; `click` alone clicks where it is)");
                return null;
            }
            return target;
        }

        /// <summary>The project's UIFocus.CapturesInput, when the project has it.</summary>
        static bool? UIFocusCapturesInput()
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("Platform.UI.UIFocus", false))
                .FirstOrDefault(t => t != null);
            var property = type?.GetProperty("CapturesInput", BindingFlags.Public | BindingFlags.Static);
            return property?.GetValue(null) as bool?;
        }

        static string Required(string rest, string usage)
        {
            if (string.IsNullOrWhiteSpace(rest)) throw new ArgumentException("usage: " + usage);
            return rest.Trim();
        }

        static string[] Split(string rest, int count, string usage)
        {
            var parts = (rest ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != count) throw new ArgumentException("usage: " + usage);
            return parts;
        }

        static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        static string Unescape(string text)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    var next = text[i + 1];
                    if (next == 'n') { sb.Append('\n'); i++; continue; }
                    if (next == 't') { sb.Append('\t'); i++; continue; }
                    if (next == '\\') { sb.Append('\\'); i++; continue; }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }
    }
}
