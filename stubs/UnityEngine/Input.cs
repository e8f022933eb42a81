// Plain stand-in for the Unity engine (part: input), written from the project's callers, not Unity's code.
// EngineInput queues what a person would do (keys, mouse, typing); InputState.BeginFrame applies it at the start
// of a frame to the devices (Keyboard, Mouse), the actions and the IMGUI events that frame's OnGUI passes get.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>The IMGUI key codes the project compares Event.keyCode with.</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45,
        Period = 46, Slash = 47, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        CapsLock = 301, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    /// <summary>The mouse cursor: locked to the centre for mouse look, or free; shown or hidden.</summary>
    public static class Cursor
    {
        static CursorLockMode mode;

        /// <summary>Locking puts the pointer at the centre of the screen, where it stays; moves then only give deltas.</summary>
        public static CursorLockMode lockState
        {
            get => mode;
            set
            {
                mode = value;
                if (value == CursorLockMode.Locked) InputState.CentrePointer();
            }
        }

        public static bool visible { get; set; } = true;

        internal static void Reset()
        {
            mode = CursorLockMode.None;
            visible = true;
        }
    }

    /// <summary>The game window: a fixed size, 1280x720 unless the setting ASHGRID_SCREEN (for example "1600x900") says otherwise.</summary>
    public static class Screen
    {
        public static int width => EngineScreen.Width;
        public static int height => EngineScreen.Height;
    }

    /// <summary>
    /// Drives the stand-in's keyboard and mouse, as a person would: what is queued here is applied at the start
    /// of the next frame (EngineLoop.Frame), so a key pressed with Press is down for exactly one frame and up
    /// in the one after. Key names: backquote (or `), f1-f12, escape (or esc), a-z, 0-9, space, enter, tab,
    /// backspace, delete, home, end, up, down, left, right, shift, ctrl, alt, cmd, or an input system control
    /// name such as leftShift. Pointer coordinates here are GUI pixels from the top-left corner, as IMGUI
    /// rects and EngineScreen give them; mouse moves are in the input system's sense (y up).
    /// </summary>
    public static class EngineInput
    {
        static readonly Dictionary<string, Key> aliases = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase)
        {
            ["`"] = Key.Backquote, ["backtick"] = Key.Backquote, ["tilde"] = Key.Backquote,
            ["esc"] = Key.Escape, ["return"] = Key.Enter, ["up"] = Key.UpArrow, ["down"] = Key.DownArrow,
            ["left"] = Key.LeftArrow, ["right"] = Key.RightArrow, ["shift"] = Key.LeftShift, ["ctrl"] = Key.LeftCtrl,
            ["control"] = Key.LeftCtrl, ["alt"] = Key.LeftAlt, ["option"] = Key.LeftAlt, ["cmd"] = Key.LeftMeta,
            ["command"] = Key.LeftMeta, ["meta"] = Key.LeftMeta, ["del"] = Key.Delete, ["pgup"] = Key.PageUp,
            ["pgdn"] = Key.PageDown, ["space"] = Key.Space, [" "] = Key.Space,
        };

        /// <summary>The key a runner name stands for; an unknown name throws ArgumentException listing the names.</summary>
        public static Key ParseKey(string name)
        {
            name = (name ?? "").Trim();
            if (aliases.TryGetValue(name, out var k)) return k;
            if (name.Length == 1 && name[0] >= '0' && name[0] <= '9') return name[0] == '0' ? Key.Digit0 : (Key)((int)Key.Digit1 + (name[0] - '1'));
            foreach (var row in Keyboard.Table)
                if (string.Equals(row.name, name, StringComparison.OrdinalIgnoreCase)) return row.key;
            if (Enum.TryParse(name, true, out Key parsed) && parsed != Key.None) return parsed;
            throw new ArgumentException($"unknown key '{name}'; keys: backquote (`), f1-f12, escape (esc), a-z, 0-9, space, enter, tab, " +
                                        "backspace, delete, home, end, up, down, left, right, shift, ctrl, alt, cmd");
        }

        /// <summary>The keys of "ctrl+enter" style names, in order.</summary>
        public static Key[] ParseKeys(string names)
        {
            names = (names ?? "").Trim();
            return names.Split('+').Select(n => n.Length == 0 ? throw new ArgumentException($"bad key '{names}'") : ParseKey(n)).ToArray();
        }

        /// <summary>Puts the key down at the next frame; it stays down until KeyUp.</summary>
        public static void KeyDown(string key) { foreach (var k in ParseKeys(key)) KeyDown(k); }
        public static void KeyUp(string key) { foreach (var k in ParseKeys(key).Reverse()) KeyUp(k); }
        public static void KeyDown(Key key) => InputState.Queue(0, InputState.Raw.KeyDown(key));
        public static void KeyUp(Key key) => InputState.Queue(0, InputState.Raw.KeyUp(key));

        /// <summary>
        /// Down at the next frame and up at the one after. "ctrl+enter" holds ctrl, presses enter, and lets both go
        /// together.
        /// </summary>
        public static void Press(string keys) => Press(ParseKeys(keys));

        public static void Press(params Key[] keys)
        {
            foreach (var k in keys) InputState.Queue(0, InputState.Raw.KeyDown(k));
            foreach (var k in keys.Reverse()) InputState.Queue(1, InputState.Raw.KeyUp(k));
        }

        /// <summary>
        /// Types the text at the next frame: each character is a key event with that character for IMGUI (the
        /// focused text field takes it) and a press of its key for the input system. '\n' is Enter.
        /// </summary>
        public static void Type(string text)
        {
            foreach (var c in text ?? "") InputState.Queue(0, InputState.Raw.Char(c));
        }

        /// <summary>Moves the mouse by dx, dy pixels (y up, as the input system's delta); the look delta of the next frame.</summary>
        public static void MouseMove(float dx, float dy) => InputState.Queue(0, InputState.Raw.MoveBy(new Vector2(dx, dy)));

        /// <summary>Moves the pointer to GUI point (x, y), from the top-left corner; a locked cursor does not move.</summary>
        public static void MouseTo(float x, float y) => InputState.Queue(0, InputState.Raw.MoveTo(new Vector2(x, y)));

        /// <summary>Presses a mouse button (0 left, 1 right, 2 middle) at the next frame.</summary>
        public static void MouseDown(int button = 0) => InputState.Queue(0, InputState.Raw.Button(button, true));
        public static void MouseUp(int button = 0) => InputState.Queue(0, InputState.Raw.Button(button, false));

        /// <summary>A left click where the pointer is: down at the next frame, up at the one after.</summary>
        public static void MouseClick()
        {
            InputState.Queue(0, InputState.Raw.Button(0, true));
            InputState.Queue(1, InputState.Raw.Button(0, false));
        }

        /// <summary>Moves the pointer to GUI point (x, y) and clicks there.</summary>
        public static void MouseClick(float x, float y)
        {
            MouseTo(x, y);
            MouseClick();
        }

        /// <summary>Turns the wheel: dy pixels of scrolling, positive towards the end of a scroll view.</summary>
        public static void Scroll(float dy) => InputState.Queue(0, InputState.Raw.Wheel(dy));
    }

    /// <summary>The input state the engine loop drives: BeginFrame applies what EngineInput queued.</summary>
    internal static class InputState
    {
        internal enum RawKind { KeyDown, KeyUp, Char, Button, MoveBy, MoveTo, Wheel }

        internal struct Raw
        {
            public RawKind kind;
            public Key key;
            public char character;
            public int button;
            public bool down;
            public Vector2 v;

            public static Raw KeyDown(Key k) => new Raw { kind = RawKind.KeyDown, key = k };
            public static Raw KeyUp(Key k) => new Raw { kind = RawKind.KeyUp, key = k };
            public static Raw Char(char c) => new Raw { kind = RawKind.Char, character = c };
            public static Raw Button(int b, bool down) => new Raw { kind = RawKind.Button, button = b, down = down };
            public static Raw MoveBy(Vector2 d) => new Raw { kind = RawKind.MoveBy, v = d };
            public static Raw MoveTo(Vector2 p) => new Raw { kind = RawKind.MoveTo, v = p };
            public static Raw Wheel(float dy) => new Raw { kind = RawKind.Wheel, v = new Vector2(0f, dy) };
        }

        /// <summary>Queued input: index 0 is applied at the next frame, 1 at the one after, and so on.</summary>
        static readonly List<List<Raw>> schedule = new List<List<Raw>>();
        static readonly List<Event> guiEvents = new List<Event>();
        static readonly Dictionary<char, (Key key, bool shift)> keyOfChar = BuildCharTable();

        /// <summary>The pointer in the input system's screen space: pixels from the bottom-left corner.</summary>
        static Vector2 pointer = new Vector2(640f, 360f);

        /// <summary>Counts input updates; a control pressed in the current one was "pressed this frame".</summary>
        internal static int Frame { get; private set; }

        internal static Vector2 PointerGui => new Vector2(pointer.x, Screen.height - pointer.y);

        static Dictionary<char, (Key, bool)> BuildCharTable()
        {
            var table = new Dictionary<char, (Key, bool)>();
            foreach (var row in Keyboard.Table)
            {
                if (row.character != '\0' && !table.ContainsKey(row.character)) table[row.character] = (row.key, false);
                if (row.shifted != '\0' && !table.ContainsKey(row.shifted)) table[row.shifted] = (row.key, true);
            }
            table['\r'] = (Key.Enter, false);
            return table;
        }

        internal static void Queue(int frameOffset, Raw raw)
        {
            while (schedule.Count <= frameOffset) schedule.Add(new List<Raw>());
            schedule[frameOffset].Add(raw);
        }

        internal static void CentrePointer() => pointer = new Vector2(Screen.width / 2f, Screen.height / 2f);

        /// <summary>A new world: nothing held, nothing queued, the pointer in the middle, the cursor free.</summary>
        public static void Reset()
        {
            schedule.Clear();
            guiEvents.Clear();
            Keyboard.current.Clear();
            Mouse.current.Clear();
            Cursor.Reset();
            CentrePointer();
            InputAction.ResetAll();
            GUIState.Reset();
        }

        /// <summary>Applies this frame's queued input to the devices, the actions and the IMGUI event queue.</summary>
        public static void BeginFrame()
        {
            Frame++;
            guiEvents.Clear();
            var batch = schedule.Count > 0 ? schedule[0] : null;
            if (batch != null) schedule.RemoveAt(0);

            var mouse = Mouse.current;
            var kb = Keyboard.current;
            var delta = Vector2.zero;
            var wheel = Vector2.zero;
            if (Cursor.lockState == CursorLockMode.Locked) CentrePointer();

            foreach (var raw in batch ?? (IEnumerable<Raw>)Array.Empty<Raw>())
            {
                switch (raw.kind)
                {
                    case RawKind.KeyDown:
                    {
                        var key = kb[raw.key];
                        if (key == null) break;
                        var wasDown = key.isPressed;
                        key.Set(true);
                        kb.UpdateDerived();
                        var row = Keyboard.Table.First(r => r.key == raw.key);
                        var ch = kb.shiftKey.isPressed ? row.shifted : row.character;
                        if (char.IsLetter(ch) && kb.capsLockKey.isPressed) ch = kb.shiftKey.isPressed ? char.ToLowerInvariant(ch) : char.ToUpperInvariant(ch);
                        // A held key sends one KeyDown, when it goes down.
                        if (!wasDown) guiEvents.Add(KeyEvent(EventType.KeyDown, row.keyCode, ch));
                        break;
                    }
                    case RawKind.KeyUp:
                    {
                        var key = kb[raw.key];
                        if (key == null || !key.isPressed) break;
                        key.Set(false);
                        kb.UpdateDerived();
                        guiEvents.Add(KeyEvent(EventType.KeyUp, Keyboard.Table.First(r => r.key == raw.key).keyCode, '\0'));
                        break;
                    }
                    case RawKind.Char:
                    {
                        var c = raw.character == '\r' ? '\n' : raw.character;
                        var code = KeyCode.None;
                        var shift = false;
                        if (keyOfChar.TryGetValue(c, out var k))
                        {
                            // Typing presses the key for the input system too, down and up within the frame.
                            var key = kb[k.key];
                            code = Keyboard.Table.First(r => r.key == k.key).keyCode;
                            shift = k.shift;
                            if (!key.isPressed)
                            {
                                key.Set(true);
                                kb.UpdateDerived();
                                key.Set(false);
                                kb.UpdateDerived();
                            }
                        }
                        var e = KeyEvent(EventType.KeyDown, code, c);
                        if (shift) e.modifiers |= EventModifiers.Shift;
                        guiEvents.Add(e);
                        break;
                    }
                    case RawKind.Button:
                    {
                        var button = mouse.Button(raw.button);
                        if (button.isPressed == raw.down) break;
                        button.Set(raw.down);
                        if (raw.button == 0) mouse.press.Set(raw.down);
                        guiEvents.Add(MouseEvent(raw.down ? EventType.MouseDown : EventType.MouseUp, raw.button, Vector2.zero));
                        break;
                    }
                    case RawKind.MoveBy:
                    case RawKind.MoveTo:
                    {
                        var before = pointer;
                        var target = raw.kind == RawKind.MoveBy ? pointer + raw.v : new Vector2(raw.v.x, Screen.height - raw.v.y);
                        var move = target - pointer;
                        delta += move;
                        // A locked cursor stays in the centre; the movement is still the look delta.
                        if (Cursor.lockState != CursorLockMode.Locked)
                            pointer = new Vector2(Mathf.Clamp(target.x, 0f, Screen.width - 1), Mathf.Clamp(target.y, 0f, Screen.height - 1));
                        var guiMove = new Vector2(pointer.x - before.x, before.y - pointer.y);
                        var dragging = mouse.leftButton.isPressed || mouse.rightButton.isPressed || mouse.middleButton.isPressed;
                        var button = mouse.leftButton.isPressed ? 0 : mouse.rightButton.isPressed ? 1 : 2;
                        guiEvents.Add(MouseEvent(dragging ? EventType.MouseDrag : EventType.MouseMove, dragging ? button : 0, guiMove));
                        break;
                    }
                    case RawKind.Wheel:
                        wheel += new Vector2(0f, -raw.v.y);
                        guiEvents.Add(MouseEvent(EventType.ScrollWheel, 0, raw.v));
                        break;
                }
            }

            mouse.delta.value = delta;
            mouse.scroll.value = wheel;
            mouse.position.value = pointer;
            kb.UpdateDerived();
            InputAction.UpdateAll();
        }

        /// <summary>The IMGUI events of this frame, in the order they happened.</summary>
        internal static List<Event> TakeGuiEvents()
        {
            var events = guiEvents.ToList();
            guiEvents.Clear();
            return events;
        }

        static EventModifiers Modifiers()
        {
            var kb = Keyboard.current;
            var m = EventModifiers.None;
            if (kb.shiftKey.isPressed) m |= EventModifiers.Shift;
            if (kb.ctrlKey.isPressed) m |= EventModifiers.Control;
            if (kb.altKey.isPressed) m |= EventModifiers.Alt;
            if (kb.CommandHeld) m |= EventModifiers.Command;
            if (kb.capsLockKey.isPressed) m |= EventModifiers.CapsLock;
            return m;
        }

        static Event KeyEvent(EventType type, KeyCode code, char c) => new Event
        {
            type = type, keyCode = code, character = c, modifiers = Modifiers(), mousePosition = PointerGui,
        };

        static Event MouseEvent(EventType type, int button, Vector2 delta) => new Event
        {
            type = type, button = button, delta = delta, clickCount = 1, modifiers = Modifiers(), mousePosition = PointerGui,
        };
    }
}
