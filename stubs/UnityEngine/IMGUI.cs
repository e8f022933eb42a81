// Plain stand-in for the Unity engine (part: IMGUI events and the OnGUI passes), written from the project's
// callers, not Unity's code. Each frame, every input event gets its own OnGUI pass (after a Layout pass), then
// a Layout and a Repaint pass draw the frame; the Repaint pass is what EngineScreen describes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13,
        ExecuteCommand = 14, DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21,
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    /// <summary>Whether a control can take the keyboard (text fields) or not (buttons).</summary>
    public enum FocusType { Keyboard = 1, Passive = 2 }

    /// <summary>The event an OnGUI pass is handling: input, Layout or Repaint.</summary>
    public sealed class Event
    {
        public Event() { }

        public Event(Event other)
        {
            if (other == null) return;
            type = other.type; rawType = other.rawType; mousePosition = other.mousePosition; delta = other.delta;
            button = other.button; clickCount = other.clickCount; keyCode = other.keyCode; character = other.character;
            modifiers = other.modifiers; commandName = other.commandName; pressure = other.pressure;
        }

        /// <summary>The event of the running OnGUI pass; null outside OnGUI.</summary>
        public static Event current { get; set; }

        EventType eventType;

        public EventType type
        {
            get => eventType;
            set
            {
                eventType = value;
                if (value != EventType.Used) rawType = value;
            }
        }

        /// <summary>The type before Use.</summary>
        public EventType rawType { get; private set; }
        /// <summary>In GUI pixels from the top-left corner of the current window, group or scroll view.</summary>
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public float pressure { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public string commandName { get; set; } = "";

        public bool shift { get => Has(EventModifiers.Shift); set => SetModifier(EventModifiers.Shift, value); }
        public bool control { get => Has(EventModifiers.Control); set => SetModifier(EventModifiers.Control, value); }
        public bool alt { get => Has(EventModifiers.Alt); set => SetModifier(EventModifiers.Alt, value); }
        public bool command { get => Has(EventModifiers.Command); set => SetModifier(EventModifiers.Command, value); }
        public bool capsLock { get => Has(EventModifiers.CapsLock); set => SetModifier(EventModifiers.CapsLock, value); }

        bool Has(EventModifiers m) => (modifiers & m) != 0;
        void SetModifier(EventModifiers m, bool on) => modifiers = on ? modifiers | m : modifiers & ~m;

        /// <summary>Marks the event handled: later controls and scripts see EventType.Used.</summary>
        public void Use()
        {
            if (type == EventType.Repaint || type == EventType.Layout) return;
            type = EventType.Used;
        }

        /// <summary>
        /// The type as that control should see it: while another control holds the mouse (hotControl), mouse
        /// events are not for this one.
        /// </summary>
        public EventType GetTypeForControl(int controlID)
        {
            var t = type;
            if (GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID
                && (t == EventType.MouseDown || t == EventType.MouseUp || t == EventType.MouseDrag))
                return EventType.Ignore;
            return t;
        }

        public override string ToString() => $"Event:{type}";
    }

    /// <summary>IMGUI's shared state: which control holds the mouse and which has the keyboard; the clipboard.</summary>
    public static class GUIUtility
    {
        /// <summary>The control the mouse is captured by (between a press and its release), or 0.</summary>
        public static int hotControl { get; set; }

        /// <summary>The control that has the keyboard (a focused text field), or 0.</summary>
        public static int keyboardControl { get; set; }

        static string copyBuffer = "";

        /// <summary>The clipboard: one string for the whole process.</summary>
        public static string systemCopyBuffer
        {
            get => copyBuffer;
            set => copyBuffer = value ?? "";
        }

        /// <summary>A control's id: the same control gets the same id in every pass while the calls keep their order.</summary>
        public static int GetControlID(FocusType focus) => GUIState.NewId(GUIState.IdKind.Control);
        public static int GetControlID(int hint, FocusType focus) => GUIState.NewId(GUIState.IdKind.Control);
        public static int GetControlID(FocusType focus, Rect position) => GUIState.NewId(GUIState.IdKind.Control);
        public static int GetControlID(int hint, FocusType focus, Rect position) => GUIState.NewId(GUIState.IdKind.Control);

        /// <summary>The state object of that type kept for the control; made on first use.</summary>
        public static object GetStateObject(Type t, int controlID)
        {
            var key = (t, controlID);
            if (!GUIState.stateObjects.TryGetValue(key, out var o))
                GUIState.stateObjects[key] = o = Activator.CreateInstance(t);
            return o;
        }
    }

    /// <summary>
    /// The editing state of a text field: its text, caret (cursorIndex) and selection start (selectIndex). Kept
    /// per control, GUIUtility.GetStateObject(typeof(TextEditor), id) gives the one of a field.
    /// </summary>
    public class TextEditor
    {
        string editorText = "";

        public string text
        {
            get => editorText;
            set
            {
                editorText = value ?? "";
                Clamp();
            }
        }

        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public int controlID { get; set; }
        public bool multiline { get; set; }
        public Rect position { get; set; }

        public bool hasSelection => cursorIndex != selectIndex;

        public string SelectedText
        {
            get
            {
                Clamp();
                var (s, e) = Range;
                return editorText.Substring(s, e - s);
            }
        }

        (int start, int end) Range => (Math.Min(cursorIndex, selectIndex), Math.Max(cursorIndex, selectIndex));

        void Clamp()
        {
            cursorIndex = Mathf.Clamp(cursorIndex, 0, editorText.Length);
            selectIndex = Mathf.Clamp(selectIndex, 0, editorText.Length);
        }

        public void SelectAll()
        {
            selectIndex = 0;
            cursorIndex = editorText.Length;
        }

        public void MoveTextStart() => cursorIndex = selectIndex = 0;
        public void MoveTextEnd() => cursorIndex = selectIndex = editorText.Length;

        public void MoveLeft()
        {
            Clamp();
            if (hasSelection) cursorIndex = selectIndex = Range.start;
            else cursorIndex = selectIndex = Math.Max(0, cursorIndex - 1);
        }

        public void MoveRight()
        {
            Clamp();
            if (hasSelection) cursorIndex = selectIndex = Range.end;
            else cursorIndex = selectIndex = Math.Min(editorText.Length, cursorIndex + 1);
        }

        public bool DeleteSelection()
        {
            Clamp();
            if (!hasSelection) return false;
            var (s, e) = Range;
            editorText = editorText.Remove(s, e - s);
            cursorIndex = selectIndex = s;
            return true;
        }

        public void ReplaceSelection(string replace)
        {
            DeleteSelection();
            replace ??= "";
            editorText = editorText.Insert(cursorIndex, replace);
            cursorIndex = selectIndex = cursorIndex + replace.Length;
        }

        public void Insert(char c) => ReplaceSelection(c.ToString());

        public bool Backspace()
        {
            if (DeleteSelection()) return true;
            if (cursorIndex == 0) return false;
            editorText = editorText.Remove(cursorIndex - 1, 1);
            cursorIndex = selectIndex = cursorIndex - 1;
            return true;
        }

        public bool Delete()
        {
            if (DeleteSelection()) return true;
            if (cursorIndex >= editorText.Length) return false;
            editorText = editorText.Remove(cursorIndex, 1);
            return true;
        }

        public void Copy()
        {
            if (hasSelection) GUIUtility.systemCopyBuffer = SelectedText;
        }

        public bool Cut()
        {
            if (!hasSelection) return false;
            Copy();
            return DeleteSelection();
        }

        public bool Paste()
        {
            var clip = (GUIUtility.systemCopyBuffer ?? "").Replace("\r\n", "\n");
            if (!multiline) clip = clip.Replace("\n", "");
            if (clip.Length == 0) return false;
            ReplaceSelection(clip);
            return true;
        }
    }

    /// <summary>Runs the frame's OnGUI passes; EngineLoop calls it after LateUpdate.</summary>
    internal static class GUIFrame
    {
        /// <summary>Each frame's OnGUI passes: for each input event a Layout pass and the event's pass, then Layout and Repaint.</summary>
        public static void Run(List<MonoBehaviour> scripts)
        {
            var events = InputState.TakeGuiEvents();
            GUIState.Prune();
            foreach (var e in events)
            {
                Dispatch(scripts, e);
                // A release ends any capture, even when the control that held the mouse is gone.
                if (e.rawType == EventType.MouseUp) GUIUtility.hotControl = 0;
            }
            var repaint = new Event { type = EventType.Repaint, mousePosition = InputState.PointerGui };
            GUIState.drawn = new List<EngineScreen.Control>();
            try { Dispatch(scripts, repaint); }
            finally
            {
                EngineScreen.Publish(GUIState.drawn);
                GUIState.drawn = null;
                Event.current = null;
            }
        }

        static void Dispatch(List<MonoBehaviour> scripts, Event e)
        {
            // Input goes to the top-most script first (the lowest GUI.depth); drawing starts at the bottom.
            var ordered = e.type == EventType.Repaint
                ? scripts.Select((s, i) => (s, i)).OrderByDescending(x => GUIState.For(x.s).depth).ThenBy(x => x.i).Select(x => x.s).ToList()
                : scripts.Select((s, i) => (s, i)).OrderBy(x => GUIState.For(x.s).depth).ThenBy(x => x.i).Select(x => x.s).ToList();
            foreach (var script in ordered)
            {
                if (e.type == EventType.Used) break;
                if (script == null || !script.isActiveAndEnabled) continue;
                var onGui = Messages.Find(script.GetType(), "OnGUI", 0);
                if (onGui == null) continue;
                var layout = new Event(e) { type = EventType.Layout };
                GUIState.RunPass(script, layout, onGui);
                if (script == null || !script.isActiveAndEnabled) continue;
                GUIState.RunPass(script, e, onGui);
            }
        }
    }

    /// <summary>The state of the running OnGUI pass: ids, groups, clipping, windows, the recorded drawing.</summary>
    internal static class GUIState
    {
        internal enum IdKind { Control, Button, Toggle, Toolbar, Text, Drag, Window, Scroll }

        internal sealed class ScriptGui
        {
            public int seq;
            public int depth;
            public LayoutCache cache;
        }

        internal struct Clip
        {
            public Vector2 offset;
            public Rect rect;
            public int window;
        }

        internal sealed class WindowContext
        {
            public int id;
            public Rect rect;
        }

        static readonly Dictionary<MonoBehaviour, ScriptGui> scripts = new Dictionary<MonoBehaviour, ScriptGui>(ReferenceEqualityComparer.Instance);
        static int nextSeq;
        static readonly int[] counters = new int[16];

        internal static ScriptGui current;
        internal static Event evt;
        internal static bool layoutPass;
        /// <summary>The pointer in screen GUI coordinates, whatever window or scroll view the pass is in.</summary>
        internal static Vector2 screenMouse;
        /// <summary>The Repaint pass's record of what is drawn, for EngineScreen; null in other passes.</summary>
        internal static List<EngineScreen.Control> drawn;

        internal static string nextControlName;
        internal static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        internal static readonly Dictionary<(Type, int), object> stateObjects = new Dictionary<(Type, int), object>();
        internal static readonly List<Clip> clips = new List<Clip>();
        internal static readonly List<WindowContext> windows = new List<WindowContext>();
        internal static readonly List<LayoutGroup> groups = new List<LayoutGroup>();
        internal static int areaIndex;

        /// <summary>Depth set outside any OnGUI pass (kept so a read returns what was written).</summary>
        internal static int looseDepth;

        internal static Clip Top => clips.Count > 0 ? clips[clips.Count - 1] : new Clip { rect = new Rect(0f, 0f, Screen.width, Screen.height) };
        internal static Vector2 Offset => Top.offset;
        internal static int WindowId => Top.window;
        internal static LayoutGroup Group => groups.Count > 0 ? groups[groups.Count - 1] : null;

        internal static ScriptGui For(MonoBehaviour script)
        {
            if (!scripts.TryGetValue(script, out var sg))
                scripts[script] = sg = new ScriptGui { seq = nextSeq++ % 2000 + 1 };
            return sg;
        }

        internal static void Prune()
        {
            foreach (var dead in scripts.Keys.Where(s => s == null).ToList()) scripts.Remove(dead);
        }

        /// <summary>A new world: no focus, no capture, no kept state.</summary>
        internal static void Reset()
        {
            GUIUtility.hotControl = 0;
            GUIUtility.keyboardControl = 0;
            stateObjects.Clear();
            names.Clear();
            scripts.Clear();
            nextControlName = null;
            EngineScreen.Publish(new List<EngineScreen.Control>());
        }

        /// <summary>
        /// A control's id: from its name when GUI.SetNextControlName gave it one (so a named field keeps its id
        /// when other controls come and go), else from its kind and how many of that kind came before it.
        /// </summary>
        internal static int NewId(IdKind kind)
        {
            var baseId = (current?.seq ?? 2047) << 20;
            int id;
            if (nextControlName != null)
            {
                var name = nextControlName;
                nextControlName = null;
                id = baseId | 0x80000 | (int)(Fnv(name) & 0x7FFFF);
                names[id] = name;
            }
            else
                id = baseId | ((int)kind << 14) | (counters[(int)kind]++ & 0x3FFF);
            return id;
        }

        static uint Fnv(string s)
        {
            var h = 2166136261u;
            foreach (var c in s) h = (h ^ c) * 16777619u;
            return h;
        }

        /// <summary>One OnGUI call of one script, for one event.</summary>
        internal static void RunPass(MonoBehaviour script, Event e, MethodInfo onGui)
        {
            current = For(script);
            evt = e;
            Event.current = e;
            layoutPass = e.type == EventType.Layout;
            screenMouse = e.mousePosition;
            Array.Clear(counters, 0, counters.Length);
            nextControlName = null;
            GUI.ResetForPass();
            clips.Clear();
            clips.Add(new Clip { offset = Vector2.zero, rect = new Rect(0f, 0f, Screen.width, Screen.height), window = 0 });
            windows.Clear();
            groups.Clear();
            areaIndex = 0;
            if (layoutPass)
                current.cache = new LayoutCache { root = new LayoutGroup(true, GUILayout.GroupStyle, null) };
            else
            {
                current.cache ??= new LayoutCache { root = new LayoutGroup(true, GUILayout.GroupStyle, null) };
                current.cache.ResetCursors();
            }
            groups.Add(current.cache.root);
            try { onGui.Invoke(script, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            finally
            {
                if (layoutPass)
                {
                    try { current.cache.Compute(); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
                // What was put down and not picked up again (an exception mid-pass) is dropped here.
                e.mousePosition = screenMouse;
                clips.Clear();
                windows.Clear();
                groups.Clear();
                Event.current = null;
                evt = null;
                current = null;
            }
        }

        internal static void PushClip(Vector2 localOrigin, Rect localClip, int window)
        {
            var top = Top;
            var offset = top.offset + localOrigin;
            var clipRect = Intersect(new Rect(localClip.position + top.offset, localClip.size), top.rect);
            clips.Add(new Clip { offset = offset, rect = clipRect, window = window });
            if (evt != null) evt.mousePosition = screenMouse - offset;
        }

        /// <summary>Drops the clips above that count, as when a window function ends.</summary>
        internal static void TruncateClips(int count)
        {
            if (count < 1) count = 1;
            if (clips.Count > count) clips.RemoveRange(count, clips.Count - count);
            if (evt != null) evt.mousePosition = screenMouse - Top.offset;
        }

        internal static void PopClip() => TruncateClips(clips.Count - 1);

        internal static Rect Intersect(Rect a, Rect b)
        {
            var x = Mathf.Max(a.xMin, b.xMin);
            var y = Mathf.Max(a.yMin, b.yMin);
            var xMax = Mathf.Min(a.xMax, b.xMax);
            var yMax = Mathf.Min(a.yMax, b.yMax);
            return xMax > x && yMax > y ? new Rect(x, y, xMax - x, yMax - y) : new Rect(x, y, 0f, 0f);
        }

        /// <summary>Whether the pointer is on that rect (in the pass's current coordinates) and inside what clips it.</summary>
        internal static bool Hit(Rect local) => evt != null && local.Contains(evt.mousePosition) && Top.rect.Contains(screenMouse);

        internal static Rect ToScreen(Rect local) => new Rect(local.position + Offset, local.size);

        /// <summary>Records a drawn control for EngineScreen (Repaint passes only).</summary>
        internal static EngineScreen.Control Record(string kind, Rect local, string text)
        {
            if (drawn == null || evt == null || evt.type != EventType.Repaint) return null;
            var screen = ToScreen(local);
            var c = new EngineScreen.Control
            {
                Kind = kind, Rect = screen, Visible = Intersect(screen, Top.rect), Text = text ?? "",
                Enabled = GUI.enabled, Window = WindowId, Order = drawn.Count,
            };
            drawn.Add(c);
            return c;
        }
    }
}
