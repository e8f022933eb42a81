// Plain stand-in for the Unity engine (part: IMGUI controls, GUI and GUILayout), written from the project's
// callers, not Unity's code. A control reacts to the event of the pass it is called in: a click (press and
// release inside its rect) for buttons, toggles and toolbars, a press to focus a text field, key presses for the
// focused field; in the Repaint pass it records itself for EngineScreen.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>IMGUI controls placed at explicit rects, and the GUI's shared settings.</summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin defaultSkin;
        static GUISkin currentSkin;

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        /// <summary>False makes the controls drawn after it inert (and shown disabled).</summary>
        public static bool enabled { get; set; } = true;
        /// <summary>Set when a control's value changed in this pass.</summary>
        public static bool changed { get; set; }
        public static string tooltip { get; set; } = "";

        /// <summary>The script's drawing order: lower depths draw on top and get input first.</summary>
        public static int depth
        {
            get => GUIState.current?.depth ?? GUIState.looseDepth;
            set
            {
                if (GUIState.current != null) GUIState.current.depth = value;
                else GUIState.looseDepth = value;
            }
        }

        internal static GUISkin DefaultSkin => defaultSkin ??= GUISkin.CreateDefault();

        public static GUISkin skin
        {
            get => currentSkin ?? DefaultSkin;
            set => currentSkin = value;
        }

        /// <summary>Each OnGUI call starts from the default colours, enabled, with the default skin.</summary>
        internal static void ResetForPass()
        {
            color = contentColor = backgroundColor = Color.white;
            enabled = true;
            changed = false;
            currentSkin = null;
        }

        static Event E => GUIState.evt;

        // ---- labels, boxes, textures ----

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, Texture image) => Label(position, new GUIContent(image), skin.label);

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            // The style argument is ignored in this stub: the label is recorded with its text and
            // tint only, while Unity draws it with that style's font, padding and alignment. An
            // image in the content is not recorded either, since only content.text is passed on.
            var c = GUIState.Record("label", position, content?.text);
            if (c != null) c.Color = color * contentColor;
        }

        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        /// <summary>
        /// The style is ignored in this stub and no colour is recorded for the box, unlike Label
        /// above. Unity draws the box with the given style and tints its background with GUI.color
        /// and GUI.backgroundColor.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) => GUIState.Record("box", position, content?.text);

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);

        /// <summary>
        /// This stub ignores scaleMode, alphaBlend and imageAspect and records only the texture's
        /// name and the tint. Unity uses them to fit the image into the rect and to blend it.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true, float imageAspect = 0f)
        {
            var c = GUIState.Record("texture", position, image != null ? image.name : "");
            if (c != null) c.Color = color;
        }

        // ---- buttons, toggles, toolbars ----

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            var id = GUIState.NewId(GUIState.IdKind.Button);
            var clicked = Click(id, position);
            // This stub records a button with its text only, ignoring the style and the GUI
            // colours. Unity draws it with the style's normal, hover and active looks, tinted by
            // those colours.
            GUIState.Record("button", position, content?.text);
            return clicked;
        }

        /// <summary>A press inside the rect takes the mouse; the release inside it is the click.</summary>
        static bool Click(int id, Rect position)
        {
            var e = E;
            if (e == null) return false;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0 && GUIState.Hit(position))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        if (GUIState.Hit(position))
                        {
                            changed = true;
                            return true;
                        }
                    }
                    break;
            }
            return false;
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, new GUIContent(text), style);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);

        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            var id = GUIState.NewId(GUIState.IdKind.Toggle);
            if (Click(id, position)) value = !value;
            var c = GUIState.Record("toggle", position, content?.text);
            if (c != null) c.On = value;
            return value;
        }

        public static int Toolbar(Rect position, int selected, string[] texts) => Toolbar(position, selected, Contents(texts), skin.button);
        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style) => Toolbar(position, selected, Contents(texts), style);
        public static int Toolbar(Rect position, int selected, GUIContent[] contents) => Toolbar(position, selected, contents, skin.button);

        /// <summary>A row of buttons of equal width; a click on one selects it.</summary>
        public static int Toolbar(Rect position, int selected, GUIContent[] contents, GUIStyle style)
        {
            var id = GUIState.NewId(GUIState.IdKind.Toolbar);
            contents ??= new GUIContent[0];
            var segments = Segments(position, contents.Length);
            var pressed = (ToolbarPress)GUIUtility.GetStateObject(typeof(ToolbarPress), id);
            var e = E;
            if (e != null)
            {
                switch (e.GetTypeForControl(id))
                {
                    case EventType.MouseDown:
                        if (enabled && e.button == 0)
                            for (var i = 0; i < segments.Length; i++)
                                if (GUIState.Hit(segments[i]))
                                {
                                    pressed.index = i;
                                    GUIUtility.hotControl = id;
                                    e.Use();
                                    break;
                                }
                        break;
                    case EventType.MouseDrag:
                        if (GUIUtility.hotControl == id) e.Use();
                        break;
                    case EventType.MouseUp:
                        if (GUIUtility.hotControl == id)
                        {
                            GUIUtility.hotControl = 0;
                            e.Use();
                            if (pressed.index >= 0 && pressed.index < segments.Length && GUIState.Hit(segments[pressed.index]) && pressed.index != selected)
                            {
                                selected = pressed.index;
                                changed = true;
                            }
                            pressed.index = -1;
                        }
                        break;
                }
            }
            var c = GUIState.Record("toolbar", position, selected >= 0 && selected < contents.Length ? contents[selected].text : "");
            if (c != null)
            {
                c.Options = contents.Select(x => x?.text ?? "").ToArray();
                c.Selected = selected;
                c.Segments = segments.Select(GUIState.ToScreen).ToArray();
            }
            return selected;
        }

        sealed class ToolbarPress { public int index = -1; }

        static Rect[] Segments(Rect r, int n)
        {
            var result = new Rect[n];
            var w = n > 0 ? r.width / n : 0f;
            for (var i = 0; i < n; i++) result[i] = new Rect(r.x + i * w, r.y, w, r.height);
            return result;
        }

        internal static GUIContent[] Contents(string[] texts) => (texts ?? new string[0]).Select(t => new GUIContent(t)).ToArray();

        // ---- text fields ----

        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) =>
            DoText(GUIState.NewId(GUIState.IdKind.Text), position, text, maxLength, style, false, '\0');

        public static string PasswordField(Rect position, string password, char maskChar) => PasswordField(position, password, maskChar, -1, skin.textField);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) => PasswordField(position, password, maskChar, maxLength, skin.textField);
        public static string PasswordField(Rect position, string password, char maskChar, GUIStyle style) => PasswordField(position, password, maskChar, -1, style);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) =>
            DoText(GUIState.NewId(GUIState.IdKind.Text), position, password, maxLength, style, false, maskChar == '\0' ? '*' : maskChar);

        public static string TextArea(Rect position, string text) => TextArea(position, text, -1, skin.textArea);
        public static string TextArea(Rect position, string text, int maxLength) => TextArea(position, text, maxLength, skin.textArea);
        public static string TextArea(Rect position, string text, GUIStyle style) => TextArea(position, text, -1, style);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) =>
            DoText(GUIState.NewId(GUIState.IdKind.Text), position, text, maxLength, style, true, '\0');

        /// <summary>
        /// A text field: a press inside it gives it the keyboard with the caret at the end; while it has the
        /// keyboard, typed characters go in, Backspace and Delete remove, the arrows, Home and End move the caret,
        /// Ctrl/Cmd+A, C, X, V select all, copy, cut and paste, and Enter makes a new line in a text area only.
        /// </summary>
        internal static string DoText(int id, Rect position, string text, int maxLength, GUIStyle style, bool multiline, char mask)
        {
            text ??= "";
            var e = E;
            var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
            editor.controlID = id;
            editor.multiline = multiline;
            editor.position = position;
            if (e != null)
            {
                switch (e.GetTypeForControl(id))
                {
                    case EventType.MouseDown:
                        if (enabled && e.button == 0 && GUIState.Hit(position))
                        {
                            if (GUIUtility.keyboardControl != id)
                            {
                                GUIUtility.keyboardControl = id;
                                editor.text = text;
                                // The caret always goes to the end of the text here. In Unity, a
                                // press in a text field puts the caret at the point that was
                                // clicked.
                                editor.MoveTextEnd();
                            }
                            e.Use();
                        }
                        break;
                    case EventType.KeyDown:
                        if (enabled && GUIUtility.keyboardControl == id)
                        {
                            editor.text = text;
                            if (Edit(editor, e, multiline))
                            {
                                e.Use();
                                var now = editor.text;
                                if (maxLength >= 0 && now.Length > maxLength) now = now.Substring(0, maxLength);
                                if (now != text)
                                {
                                    text = now;
                                    changed = true;
                                }
                            }
                        }
                        break;
                }
            }
            var kind = multiline ? "textarea" : mask != '\0' ? "password" : "textfield";
            var c = GUIState.Record(kind, position, mask != '\0' ? new string(mask, text.Length) : text);
            if (c != null)
            {
                c.Focused = GUIUtility.keyboardControl == id;
                c.Name = GUIState.names.TryGetValue(id, out var n) ? n : null;
            }
            return text;
        }

        /// <summary>Applies one key event to the editor; true when the event is the field's.</summary>
        static bool Edit(TextEditor ed, Event e, bool multiline)
        {
            var shortcut = e.control || e.command;
            if (shortcut)
            {
                switch (e.keyCode)
                {
                    case KeyCode.A: ed.SelectAll(); return true;
                    case KeyCode.C: ed.Copy(); return true;
                    case KeyCode.X: ed.Cut(); return true;
                    case KeyCode.V: ed.Paste(); return true;
                }
            }
            // Only these keys are handled in this stub. Unity's text fields also extend a
            // selection with Shift and the arrows, move by words, and move between lines with the
            // up and down arrows in a text area. Here none of those moves exist, and any other key
            // without a printable character is left unused.
            switch (e.keyCode)
            {
                case KeyCode.Backspace: ed.Backspace(); return true;
                case KeyCode.Delete: ed.Delete(); return true;
                case KeyCode.LeftArrow: ed.MoveLeft(); return true;
                case KeyCode.RightArrow: ed.MoveRight(); return true;
                case KeyCode.Home: ed.MoveTextStart(); return true;
                case KeyCode.End: ed.MoveTextEnd(); return true;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    if (!multiline || shortcut) return false;
                    ed.Insert('\n');
                    return true;
            }
            var ch = e.character;
            if (ch == '\0' || shortcut) return false;
            if (ch == '\n' || ch == '\r')
            {
                if (!multiline) return false;
                ed.Insert('\n');
                return true;
            }
            if (char.IsControl(ch)) return false;
            ed.Insert(ch);
            return true;
        }

        // ---- focus and names ----

        /// <summary>Names the next control, for GetNameOfFocusedControl and FocusControl.</summary>
        public static void SetNextControlName(string name) => GUIState.nextControlName = name;

        /// <summary>The name of the control that has the keyboard, or "".</summary>
        public static string GetNameOfFocusedControl() =>
            GUIUtility.keyboardControl != 0 && GUIState.names.TryGetValue(GUIUtility.keyboardControl, out var n) ? n : "";

        // ---- windows and groups ----

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, new GUIContent(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, new GUIContent(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content, skin.window);

        /// <summary>A window at a fixed rect; its function draws in window coordinates.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) =>
            DoWindow(id, clientRect, func, content, style, null);

        /// <summary>
        /// Runs the window function with window-local coordinates and clipping; with a layout group, GUILayout
        /// calls inside are laid out in it. A press on the window that no control took is the window's.
        /// </summary>
        internal static Rect DoWindow(int id, Rect rect, WindowFunction func, GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            style ??= skin.window;
            var ctx = new GUIState.WindowContext { id = id, rect = rect };
            var record = GUIState.Record("window", rect, content?.text);
            if (record != null) record.WindowId = id;
            var groupCount = GUIState.groups.Count;
            var clipCount = GUIState.clips.Count;
            GUIState.windows.Add(ctx);
            GUIState.PushClip(rect.position, rect, id);
            if (options != null)
            {
                var cache = GUIState.current?.cache;
                LayoutGroup group = null;
                if (cache != null)
                {
                    if (GUIState.layoutPass)
                    {
                        group = new LayoutGroup(true, style, null);
                        cache.windows[id] = group;
                        cache.windowRects[id] = rect;
                    }
                    // Its cursors were reset with the whole cache at the start of the pass.
                    else if (cache.windows.TryGetValue(id, out var recorded)) group = recorded;
                }
                if (group == null)
                {
                    group = new LayoutGroup(true, style, null);
                    group.LayoutIn(new Rect(0f, 0f, rect.width, rect.height));
                }
                GUIState.groups.Add(group);
            }
            try
            {
                func?.Invoke(id);
            }
            finally
            {
                // Groups and clips left open inside the window function close with it.
                if (GUIState.groups.Count > groupCount) GUIState.groups.RemoveRange(groupCount, GUIState.groups.Count - groupCount);
                GUIState.TruncateClips(clipCount);
                GUIState.windows.Remove(ctx);
            }
            var e = E;
            if (e != null && e.type == EventType.MouseDown && GUIState.Hit(rect)) e.Use();
            return ctx.rect;
        }

        /// <summary>Lets a press on that part of the window (window coordinates) drag the window.</summary>
        public static void DragWindow(Rect position)
        {
            var ctx = GUIState.windows.LastOrDefault();
            var id = GUIState.NewId(GUIState.IdKind.Drag);
            var e = E;
            if (ctx == null || e == null) return;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && GUIState.Hit(position))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        ctx.rect = new Rect(ctx.rect.position + e.delta, ctx.rect.size);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
            }
        }

        /// <summary>Lets a press anywhere on the window drag it.</summary>
        public static void DragWindow() => DragWindow(new Rect(0f, 0f, 10000f, 10000f));

        /// <summary>A group: what is drawn inside is in the group's coordinates and clipped to it.</summary>
        public static void BeginGroup(Rect position) => GUIState.PushClip(position.position, position, GUIState.WindowId);
        public static void EndGroup() => GUIState.PopClip();

        /// <summary>A scroll view at a fixed rect, showing viewRect's content from scrollPosition.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            // No scrollbars are drawn or recorded by this stub, and no room is taken from the view
            // for them. Unity shows a scrollbar on each side where viewRect is larger than
            // position, and a drag on it scrolls.
            var max = new Vector2(Mathf.Max(0f, viewRect.width - position.width), Mathf.Max(0f, viewRect.height - position.height));
            scrollPosition = ScrollInput(position, scrollPosition, max);
            GUIState.PushClip(position.position - scrollPosition, position, GUIState.WindowId);
            return scrollPosition;
        }

        public static void EndScrollView() => GUIState.PopClip();

        /// <summary>Clamps the scroll position; the wheel over the view scrolls it.</summary>
        internal static Vector2 ScrollInput(Rect view, Vector2 scroll, Vector2 max)
        {
            var e = E;
            if (e != null && e.type == EventType.ScrollWheel && GUIState.Hit(view) && (max.y > 0f || max.x > 0f))
            {
                scroll += max.y > 0f ? new Vector2(0f, e.delta.y) : new Vector2(e.delta.y, 0f);
                e.Use();
            }
            return new Vector2(Mathf.Clamp(scroll.x, 0f, max.x), Mathf.Clamp(scroll.y, 0f, max.y));
        }
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    /// <summary>IMGUI controls laid out automatically, in rows and columns.</summary>
    public static class GUILayout
    {
        /// <summary>The style of groups made without one: no padding, filling the width.</summary>
        internal static readonly GUIStyle GroupStyle = new GUIStyle { name = "group", stretchWidth = true };

        static GUISkin Skin => GUI.skin;

        // ---- options ----

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Kind.MaxWidth, maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption(GUILayoutOption.Kind.MaxHeight, maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

        // ---- the rect of the next control ----

        /// <summary>Layout pass: records the control and returns a placeholder; later passes: its laid-out rect.</summary>
        internal static Rect ControlRect(GUIContent content, GUIStyle style, Vector2 size, GUILayoutOption[] options)
        {
            var group = GUIState.Group;
            if (group == null) return new Rect(0f, 0f, size.x, size.y);
            if (GUIState.layoutPass)
            {
                group.children.Add(new LayoutEntry(style, content, size, options));
                return new Rect(0f, 0f, size.x, size.y);
            }
            var entry = group.Next<LayoutEntry>(x => !(x is LayoutGroup) && !(x is LayoutScroll));
            if (entry != null) return entry.rect;
            var probe = new LayoutEntry(style, content, size, options);
            probe.CalcWidth();
            return group.Fallback(new Vector2(probe.natW, probe.fixedH >= 0f ? probe.fixedH : size.y), probe.StretchW);
        }

        internal static Rect ControlRect(GUIContent content, GUIStyle style, GUILayoutOption[] options) =>
            ControlRect(content, style, (style ?? GUIStyle.none).CalcSize(content), options);

        // ---- labels, boxes ----

        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), Skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, Skin.label, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => Label(new GUIContent(image), Skin.label, options);

        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Label(ControlRect(content, style, options), content, style);

        public static void Box(string text, params GUILayoutOption[] options) => Box(new GUIContent(text), Skin.box, options);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Box(new GUIContent(text), style, options);
        public static void Box(GUIContent content, params GUILayoutOption[] options) => Box(content, Skin.box, options);

        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Box(ControlRect(content, style, options), content, style);

        // ---- buttons, toggles, toolbars ----

        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), Skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, Skin.button, options);

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Button(ControlRect(content, style, options), content, style);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, new GUIContent(text), Skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, new GUIContent(text), style, options);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => Toggle(value, content, Skin.toggle, options);

        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Toggle(ControlRect(content, style, options), value, content, style);

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => Toolbar(selected, GUI.Contents(texts), Skin.button, options);
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options) => Toolbar(selected, GUI.Contents(texts), style, options);
        public static int Toolbar(int selected, GUIContent[] contents, params GUILayoutOption[] options) => Toolbar(selected, contents, Skin.button, options);

        public static int Toolbar(int selected, GUIContent[] contents, GUIStyle style, params GUILayoutOption[] options)
        {
            contents ??= new GUIContent[0];
            style ??= Skin.button;
            // Equal segments, each as wide as the widest label needs.
            var sizes = contents.Select(c => style.CalcSize(c)).ToList();
            var size = sizes.Count == 0 ? Vector2.zero : new Vector2(sizes.Max(s => s.x) * sizes.Count, sizes.Max(s => s.y));
            var all = new GUIContent(string.Join(" ", contents.Select(c => c?.text ?? "")));
            return GUI.Toolbar(ControlRect(all, style, size, options), selected, contents, style);
        }

        // ---- text fields ----

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, Skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, Skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.DoText(GUIState.NewId(GUIState.IdKind.Text), FieldRect(text, style, options), text, maxLength, style, false, '\0');

        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options) => PasswordField(password, maskChar, -1, Skin.textField, options);
        public static string PasswordField(string password, char maskChar, int maxLength, params GUILayoutOption[] options) => PasswordField(password, maskChar, maxLength, Skin.textField, options);
        public static string PasswordField(string password, char maskChar, GUIStyle style, params GUILayoutOption[] options) => PasswordField(password, maskChar, -1, style, options);

        public static string PasswordField(string password, char maskChar, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            var shown = new string(maskChar == '\0' ? '*' : maskChar, (password ?? "").Length);
            return GUI.DoText(GUIState.NewId(GUIState.IdKind.Text), FieldRect(shown, style, options), password, maxLength, style, false, maskChar == '\0' ? '*' : maskChar);
        }

        public static string TextArea(string text, params GUILayoutOption[] options) => TextArea(text, -1, Skin.textArea, options);
        public static string TextArea(string text, int maxLength, params GUILayoutOption[] options) => TextArea(text, maxLength, Skin.textArea, options);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => TextArea(text, -1, style, options);

        public static string TextArea(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.DoText(GUIState.NewId(GUIState.IdKind.Text), FieldRect(text, style, options), text, maxLength, style, true, '\0');

        /// <summary>A field is at least one line tall and a few characters wide, even when empty.</summary>
        static Rect FieldRect(string text, GUIStyle style, GUILayoutOption[] options)
        {
            style ??= Skin.textField;
            var content = new GUIContent(string.IsNullOrEmpty(text) ? " " : text);
            var size = style.CalcSize(content);
            size.x = Mathf.Max(size.x, GUIText.CharWidth(style) * 4 + style.padding.horizontal);
            return ControlRect(content, style, size, options);
        }

        // ---- spaces ----

        /// <summary>A gap of that many pixels along the group.</summary>
        public static void Space(float pixels)
        {
            var vertical = GUIState.Group?.vertical ?? true;
            var size = vertical ? new Vector2(0f, pixels) : new Vector2(pixels, 0f);
            var opts = vertical ? new[] { Height(pixels) } : new[] { Width(pixels) };
            ControlRect(null, GUIStyle.none, size, opts);
        }

        /// <summary>Takes the spare room of the group.</summary>
        public static void FlexibleSpace()
        {
            var vertical = GUIState.Group?.vertical ?? true;
            var opts = vertical ? new[] { ExpandHeight(true), ExpandWidth(false) } : new[] { ExpandWidth(true), ExpandHeight(false) };
            ControlRect(null, GUIStyle.none, Vector2.zero, opts);
        }

        // ---- groups ----

        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginGroup(false, null, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(false, style, options);
        /// <summary>
        /// The text argument is dropped in this stub. Unity draws it as the group's caption, using
        /// the given style.
        /// </summary>
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) => BeginGroup(false, style, options);
        public static void EndHorizontal() => EndGroup();

        public static void BeginVertical(params GUILayoutOption[] options) => BeginGroup(true, null, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(true, style, options);
        /// <summary>
        /// As with BeginHorizontal above, the text is dropped here, while Unity shows it in the
        /// group's background.
        /// </summary>
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) => BeginGroup(true, style, options);

        static void BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            var parent = GUIState.Group;
            LayoutGroup group = null;
            if (GUIState.layoutPass || parent == null)
            {
                group = new LayoutGroup(vertical, style ?? GroupStyle, options);
                parent?.children.Add(group);
            }
            else
            {
                group = parent.Next<LayoutGroup>(g => ((LayoutGroup)g).vertical == vertical);
                if (group == null)
                {
                    group = new LayoutGroup(vertical, style ?? GroupStyle, options);
                    group.rect = parent.Fallback(new Vector2(0f, 24f), true);
                }
            }
            GUIState.groups.Add(group);
        }

        static void EndGroup()
        {
            if (GUIState.groups.Count > 1) GUIState.groups.RemoveAt(GUIState.groups.Count - 1);
        }

        // ---- scroll views ----

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, Skin.scrollView, options);

        /// <summary>
        /// alwaysShowHorizontal and alwaysShowVertical are ignored by this stub, which never draws
        /// scrollbars. Unity forces a scrollbar on when its flag is true, even if the content fits.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, Skin.scrollView, options);

        /// <summary>
        /// A scroll view: its content is laid out at its full size and shown through the view from the scroll
        /// position, which is clamped to the content (so float.MaxValue means the end). The wheel over it scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options)
        {
            style ??= Skin.scrollView;
            var parent = GUIState.Group;
            LayoutScroll scroll = null;
            if (GUIState.layoutPass || parent == null)
            {
                scroll = new LayoutScroll(style, options);
                parent?.children.Add(scroll);
            }
            else
            {
                scroll = parent.Next<LayoutScroll>();
                if (scroll == null)
                {
                    scroll = new LayoutScroll(style, options);
                    var h = scroll.fixedH >= 0f ? scroll.fixedH : 100f;
                    scroll.rect = parent.Fallback(new Vector2(0f, h), true);
                    scroll.body.rect = new Rect(0f, 0f, scroll.rect.width, scroll.rect.height);
                }
            }
            var view = scroll.View;
            if (!GUIState.layoutPass)
            {
                var content = scroll.body.rect;
                var max = new Vector2(Mathf.Max(0f, content.width - view.width), Mathf.Max(0f, content.height - view.height));
                scrollPosition = GUI.ScrollInput(view, scrollPosition, max);
                var record = GUIState.Record("scrollview", view, "");
                if (record != null)
                {
                    record.ScrollPosition = scrollPosition;
                    record.ContentSize = content.size;
                }
            }
            GUIState.PushClip(view.position - scrollPosition, view, GUIState.WindowId);
            GUIState.groups.Add(scroll.body);
            return scrollPosition;
        }

        public static void EndScrollView() => EndScrollView(true);

        /// <summary>
        /// handleScrollWheel is ignored in this stub. The wheel is always taken in BeginScrollView
        /// whenever the content can scroll. Unity leaves the wheel event unused when the flag is
        /// false.
        /// </summary>
        public static void EndScrollView(bool handleScrollWheel) => EndArea();

        // ---- areas ----

        /// <summary>An area of the screen (or window) with its own layout, from its top-left corner.</summary>
        public static void BeginArea(Rect screenRect) => BeginArea(screenRect, GroupStyle);

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            var cache = GUIState.current?.cache;
            LayoutGroup group = null;
            if (cache != null)
            {
                if (GUIState.layoutPass)
                {
                    group = new LayoutGroup(true, style ?? GroupStyle, null);
                    cache.areas.Add((group, screenRect));
                }
                // Its cursors were reset with the whole cache at the start of the pass.
                else if (GUIState.areaIndex < cache.areas.Count) group = cache.areas[GUIState.areaIndex].group;
            }
            GUIState.areaIndex++;
            if (group == null)
            {
                group = new LayoutGroup(true, style ?? GroupStyle, null);
                group.LayoutIn(new Rect(0f, 0f, screenRect.width, screenRect.height));
            }
            GUIState.PushClip(screenRect.position, screenRect, GUIState.WindowId);
            GUIState.groups.Add(group);
        }

        public static void EndArea()
        {
            EndGroup();
            GUIState.PopClip();
        }

        // ---- windows ----

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) =>
            Window(id, screenRect, func, new GUIContent(text), Skin.window, options);

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, params GUILayoutOption[] options) =>
            Window(id, screenRect, func, content, Skin.window, options);

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) =>
            Window(id, screenRect, func, new GUIContent(text), style, options);

        /// <summary>
        /// A window laid out by GUILayout: Width and Height options fix its size; its function's controls are
        /// placed inside its style's padding, in window coordinates. A GUI.DragWindow in it moves the rect returned.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            // Only the Width, Height, MinWidth and MinHeight options change the window's rect in
            // this stub, and MaxWidth and MaxHeight have no effect. Unity's GUILayout.Window also
            // resizes the window to fit the controls its function lays out.
            foreach (var o in options ?? new GUILayoutOption[0])
            {
                if (o == null) continue;
                if (o.kind == GUILayoutOption.Kind.Width) screenRect.width = o.value;
                if (o.kind == GUILayoutOption.Kind.Height) screenRect.height = o.value;
                if (o.kind == GUILayoutOption.Kind.MinWidth) screenRect.width = Mathf.Max(screenRect.width, o.value);
                if (o.kind == GUILayoutOption.Kind.MinHeight) screenRect.height = Mathf.Max(screenRect.height, o.value);
            }
            return GUI.DoWindow(id, screenRect, func, content, style ?? Skin.window, options ?? new GUILayoutOption[0]);
        }
    }

    /// <summary>The rects GUILayout hands out.</summary>
    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            GUILayout.ControlRect(null, GUIStyle.none, new Vector2(width, height), options);

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUILayout.ControlRect(content, style, options);
    }
}
