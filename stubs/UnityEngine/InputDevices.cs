// Plain stand-in for the Unity engine (part: input devices of the input system), written from the project's
// callers, not Unity's code. The devices hold the state InputState.BeginFrame applies from EngineInput.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>One control of a device: a key, a button, a position or a delta.</summary>
    public abstract class InputControl
    {
        protected InputControl(InputDevice device, string name)
        {
            this.device = device;
            this.name = name;
        }

        public InputDevice device { get; }
        public string name { get; }
        /// <summary>
        /// The display name here is just the control name, such as "leftButton", whereas Unity
        /// gives a readable name such as "Left Button", and for keys one that follows the keyboard
        /// layout.
        /// </summary>
        public string displayName => name;
        /// <summary>As the input system writes it, "/Keyboard/space".</summary>
        public string path => "/" + device.name + "/" + name;

        /// <summary>How far the control is actuated (0 for released buttons and still deltas).</summary>
        internal abstract float Magnitude { get; }

        public override string ToString() => path;
    }

    /// <summary>A button: pressed or not, with the frame of its last press.</summary>
    public class ButtonControl : InputControl
    {
        bool down;
        int pressedFrame = -1;

        internal ButtonControl(InputDevice device, string name) : base(device, name) { }

        public bool isPressed => down;
        /// <summary>True in the frame the button went down, even when it also came up in that frame.</summary>
        public bool wasPressedThisFrame => pressedFrame == InputState.Frame;
        public float ReadValue() => down ? 1f : 0f;
        internal override float Magnitude => down ? 1f : 0f;

        internal void Set(bool value)
        {
            if (value == down) return;
            down = value;
            if (value) pressedFrame = InputState.Frame;
        }

        internal void Clear()
        {
            down = false;
            pressedFrame = -1;
        }
    }

    /// <summary>A key of the keyboard.</summary>
    public class KeyControl : ButtonControl
    {
        internal KeyControl(InputDevice device, string name, Key key) : base(device, name) { keyCode = key; }

        public Key keyCode { get; }
    }

    /// <summary>A two-axis value: a pointer position, a mouse delta, a scroll.</summary>
    public class Vector2Control : InputControl
    {
        internal Vector2 value;

        internal Vector2Control(InputDevice device, string name) : base(device, name) { }

        public Vector2 ReadValue() => value;
        internal override float Magnitude => value.magnitude;
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>The keys of the keyboard, by position.</summary>
    public enum Key
    {
        /// <summary>
        /// This enum lacks many of Unity's keys (numpad digits, PrintScreen, NumLock and others),
        /// so many keys here have other numeric values than in Unity, and an int cast of a Key does
        /// not match Unity's.
        /// </summary>
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0, LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumpadEnter, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftCommand = LeftMeta, RightCommand = RightMeta
    }

    /// <summary>A device with named controls; binding paths such as "&lt;Keyboard&gt;/space" name them.</summary>
    public abstract class InputDevice
    {
        readonly Dictionary<string, InputControl> controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

        protected InputDevice(string name) { this.name = name; }

        public string name { get; }
        /// <summary>
        /// Always true in this stub, unlike Unity, where it is false for a device not yet added to
        /// the input system or since removed.
        /// </summary>
        public bool added => true;
        public IEnumerable<InputControl> allControls => controls.Values;

        internal T Add<T>(T control) where T : InputControl
        {
            controls[control.name] = control;
            return control;
        }

        /// <summary>The control of that name ("space", "leftButton", "delta"), or null.</summary>
        internal InputControl Control(string controlName) =>
            controls.TryGetValue(controlName, out var c) ? c : null;

        internal void Alias(string alias, InputControl control) => controls[alias] = control;

        /// <summary>Lets go of every button and zeroes every vector.</summary>
        internal void Clear()
        {
            foreach (var c in allControls)
            {
                if (c is ButtonControl b) b.Clear();
                if (c is Vector2Control v) v.value = Vector2.zero;
            }
        }

        public override string ToString() => name;
    }

    /// <summary>The keyboard: one KeyControl a key, plus shift, ctrl, alt and anyKey.</summary>
    public class Keyboard : InputDevice
    {
        /// <summary>Every key the stand-in knows: its control name, its character (plain and shifted) and its IMGUI key code.</summary>
        internal static readonly (Key key, string name, char character, char shifted, KeyCode keyCode)[] Table =
        {
            (Key.Space, "space", ' ', ' ', KeyCode.Space),
            (Key.Enter, "enter", '\n', '\n', KeyCode.Return),
            (Key.Tab, "tab", '\t', '\t', KeyCode.Tab),
            (Key.Backquote, "backquote", '`', '~', KeyCode.BackQuote),
            (Key.Quote, "quote", '\'', '"', KeyCode.Quote),
            (Key.Semicolon, "semicolon", ';', ':', KeyCode.Semicolon),
            (Key.Comma, "comma", ',', '<', KeyCode.Comma),
            (Key.Period, "period", '.', '>', KeyCode.Period),
            (Key.Slash, "slash", '/', '?', KeyCode.Slash),
            (Key.Backslash, "backslash", '\\', '|', KeyCode.Backslash),
            (Key.LeftBracket, "leftBracket", '[', '{', KeyCode.LeftBracket),
            (Key.RightBracket, "rightBracket", ']', '}', KeyCode.RightBracket),
            (Key.Minus, "minus", '-', '_', KeyCode.Minus),
            (Key.Equals, "equals", '=', '+', KeyCode.Equals),
            (Key.A, "a", 'a', 'A', KeyCode.A),
            (Key.B, "b", 'b', 'B', KeyCode.B),
            (Key.C, "c", 'c', 'C', KeyCode.C),
            (Key.D, "d", 'd', 'D', KeyCode.D),
            (Key.E, "e", 'e', 'E', KeyCode.E),
            (Key.F, "f", 'f', 'F', KeyCode.F),
            (Key.G, "g", 'g', 'G', KeyCode.G),
            (Key.H, "h", 'h', 'H', KeyCode.H),
            (Key.I, "i", 'i', 'I', KeyCode.I),
            (Key.J, "j", 'j', 'J', KeyCode.J),
            (Key.K, "k", 'k', 'K', KeyCode.K),
            (Key.L, "l", 'l', 'L', KeyCode.L),
            (Key.M, "m", 'm', 'M', KeyCode.M),
            (Key.N, "n", 'n', 'N', KeyCode.N),
            (Key.O, "o", 'o', 'O', KeyCode.O),
            (Key.P, "p", 'p', 'P', KeyCode.P),
            (Key.Q, "q", 'q', 'Q', KeyCode.Q),
            (Key.R, "r", 'r', 'R', KeyCode.R),
            (Key.S, "s", 's', 'S', KeyCode.S),
            (Key.T, "t", 't', 'T', KeyCode.T),
            (Key.U, "u", 'u', 'U', KeyCode.U),
            (Key.V, "v", 'v', 'V', KeyCode.V),
            (Key.W, "w", 'w', 'W', KeyCode.W),
            (Key.X, "x", 'x', 'X', KeyCode.X),
            (Key.Y, "y", 'y', 'Y', KeyCode.Y),
            (Key.Z, "z", 'z', 'Z', KeyCode.Z),
            (Key.Digit1, "digit1", '1', '!', KeyCode.Alpha1),
            (Key.Digit2, "digit2", '2', '@', KeyCode.Alpha2),
            (Key.Digit3, "digit3", '3', '#', KeyCode.Alpha3),
            (Key.Digit4, "digit4", '4', '$', KeyCode.Alpha4),
            (Key.Digit5, "digit5", '5', '%', KeyCode.Alpha5),
            (Key.Digit6, "digit6", '6', '^', KeyCode.Alpha6),
            (Key.Digit7, "digit7", '7', '&', KeyCode.Alpha7),
            (Key.Digit8, "digit8", '8', '*', KeyCode.Alpha8),
            (Key.Digit9, "digit9", '9', '(', KeyCode.Alpha9),
            (Key.Digit0, "digit0", '0', ')', KeyCode.Alpha0),
            (Key.LeftShift, "leftShift", '\0', '\0', KeyCode.LeftShift),
            (Key.RightShift, "rightShift", '\0', '\0', KeyCode.RightShift),
            (Key.LeftAlt, "leftAlt", '\0', '\0', KeyCode.LeftAlt),
            (Key.RightAlt, "rightAlt", '\0', '\0', KeyCode.RightAlt),
            (Key.LeftCtrl, "leftCtrl", '\0', '\0', KeyCode.LeftControl),
            (Key.RightCtrl, "rightCtrl", '\0', '\0', KeyCode.RightControl),
            (Key.LeftMeta, "leftMeta", '\0', '\0', KeyCode.LeftCommand),
            (Key.RightMeta, "rightMeta", '\0', '\0', KeyCode.RightCommand),
            (Key.Escape, "escape", '\0', '\0', KeyCode.Escape),
            (Key.LeftArrow, "leftArrow", '\0', '\0', KeyCode.LeftArrow),
            (Key.RightArrow, "rightArrow", '\0', '\0', KeyCode.RightArrow),
            (Key.UpArrow, "upArrow", '\0', '\0', KeyCode.UpArrow),
            (Key.DownArrow, "downArrow", '\0', '\0', KeyCode.DownArrow),
            (Key.Backspace, "backspace", '\0', '\0', KeyCode.Backspace),
            (Key.PageDown, "pageDown", '\0', '\0', KeyCode.PageDown),
            (Key.PageUp, "pageUp", '\0', '\0', KeyCode.PageUp),
            (Key.Home, "home", '\0', '\0', KeyCode.Home),
            (Key.End, "end", '\0', '\0', KeyCode.End),
            (Key.Insert, "insert", '\0', '\0', KeyCode.Insert),
            (Key.Delete, "delete", '\0', '\0', KeyCode.Delete),
            (Key.CapsLock, "capsLock", '\0', '\0', KeyCode.CapsLock),
            (Key.NumpadEnter, "numpadEnter", '\0', '\0', KeyCode.KeypadEnter),
            (Key.F1, "f1", '\0', '\0', KeyCode.F1),
            (Key.F2, "f2", '\0', '\0', KeyCode.F2),
            (Key.F3, "f3", '\0', '\0', KeyCode.F3),
            (Key.F4, "f4", '\0', '\0', KeyCode.F4),
            (Key.F5, "f5", '\0', '\0', KeyCode.F5),
            (Key.F6, "f6", '\0', '\0', KeyCode.F6),
            (Key.F7, "f7", '\0', '\0', KeyCode.F7),
            (Key.F8, "f8", '\0', '\0', KeyCode.F8),
            (Key.F9, "f9", '\0', '\0', KeyCode.F9),
            (Key.F10, "f10", '\0', '\0', KeyCode.F10),
            (Key.F11, "f11", '\0', '\0', KeyCode.F11),
            (Key.F12, "f12", '\0', '\0', KeyCode.F12),
        };

        static readonly Keyboard instance = new Keyboard();

        readonly KeyControl[] keys;

        /// <summary>
        /// Always the one keyboard of this stub and never null, unlike Unity, where it is null when
        /// no keyboard is present.
        /// </summary>
        public static Keyboard current => instance;

        Keyboard() : base("Keyboard")
        {
            keys = new KeyControl[(int)Enum.GetValues(typeof(Key)).Cast<Key>().Max() + 1];
            foreach (var k in Table) keys[(int)k.key] = Add(new KeyControl(this, k.name, k.key));
            shiftKey = Add(new ButtonControl(this, "shift"));
            ctrlKey = Add(new ButtonControl(this, "ctrl"));
            altKey = Add(new ButtonControl(this, "alt"));
            anyKey = Add(new ButtonControl(this, "anyKey"));
            Alias("leftCommand", keys[(int)Key.LeftMeta]);
            Alias("rightCommand", keys[(int)Key.RightMeta]);
            Alias("leftApple", keys[(int)Key.LeftMeta]);
            Alias("rightApple", keys[(int)Key.RightMeta]);
            Alias("leftWindows", keys[(int)Key.LeftMeta]);
            Alias("rightWindows", keys[(int)Key.RightMeta]);
            Alias("return", keys[(int)Key.Enter]);
        }

        /// <summary>
        /// Key.None gives null in this stub, where Unity throws an ArgumentOutOfRangeException.
        /// </summary>
        public KeyControl this[Key key] => key == Key.None ? null : keys[(int)key];

        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public ButtonControl anyKey { get; }
        /// <summary>
        /// Only these keys have named properties in this stub, while Unity's Keyboard has one for
        /// every key; reach the others through the indexer.
        /// </summary>
        public KeyControl spaceKey => keys[(int)Key.Space];
        public KeyControl backquoteKey => keys[(int)Key.Backquote];
        public KeyControl sKey => keys[(int)Key.S];
        public KeyControl tKey => keys[(int)Key.T];
        public KeyControl wKey => keys[(int)Key.W];
        public KeyControl leftShiftKey => keys[(int)Key.LeftShift];
        public KeyControl rightShiftKey => keys[(int)Key.RightShift];
        public KeyControl leftAltKey => keys[(int)Key.LeftAlt];
        public KeyControl rightAltKey => keys[(int)Key.RightAlt];
        public KeyControl leftCtrlKey => keys[(int)Key.LeftCtrl];
        public KeyControl rightCtrlKey => keys[(int)Key.RightCtrl];
        public KeyControl leftMetaKey => keys[(int)Key.LeftMeta];
        public KeyControl rightMetaKey => keys[(int)Key.RightMeta];
        public KeyControl escapeKey => keys[(int)Key.Escape];
        public KeyControl upArrowKey => keys[(int)Key.UpArrow];
        public KeyControl downArrowKey => keys[(int)Key.DownArrow];
        public KeyControl capsLockKey => keys[(int)Key.CapsLock];
        public KeyControl f2Key => keys[(int)Key.F2];

        /// <summary>Whether a Command (Meta) key is down.</summary>
        internal bool CommandHeld => leftMetaKey.isPressed || rightMetaKey.isPressed;

        /// <summary>Sets the keys made of two (shift, ctrl, alt) and anyKey from the keys themselves.</summary>
        internal void UpdateDerived()
        {
            shiftKey.Set(leftShiftKey.isPressed || rightShiftKey.isPressed);
            ctrlKey.Set(leftCtrlKey.isPressed || rightCtrlKey.isPressed);
            altKey.Set(leftAltKey.isPressed || rightAltKey.isPressed);
            var any = false;
            foreach (var k in Table)
                if (keys[(int)k.key].isPressed) { any = true; break; }
            anyKey.Set(any);
        }
    }

    /// <summary>A pointing device. The stand-in has one, the mouse.</summary>
    public class Pointer : InputDevice
    {
        internal Pointer(string name) : base(name)
        {
            position = Add(new Vector2Control(this, "position"));
            delta = Add(new Vector2Control(this, "delta"));
            press = Add(new ButtonControl(this, "press"));
        }

        /// <summary>
        /// Always the mouse in this stub, unlike Unity, where it is the pointer used last, which
        /// can be a pen or a touchscreen, or null.
        /// </summary>
        public static Pointer current => Mouse.current;

        /// <summary>In screen pixels from the bottom-left corner, as the input system gives it.</summary>
        public Vector2Control position { get; }
        /// <summary>The movement this frame, in pixels (y up).</summary>
        public Vector2Control delta { get; }
        /// <summary>The primary press (for the mouse, its left button).</summary>
        public ButtonControl press { get; }
    }

    /// <summary>The mouse: the pointer with its buttons and wheel.</summary>
    public class Mouse : Pointer
    {
        static readonly Mouse instance = new Mouse();

        Mouse() : base("Mouse")
        {
            leftButton = Add(new ButtonControl(this, "leftButton"));
            rightButton = Add(new ButtonControl(this, "rightButton"));
            middleButton = Add(new ButtonControl(this, "middleButton"));
            scroll = Add(new Vector2Control(this, "scroll"));
        }

        /// <summary>
        /// Always the one mouse of this stub and never null, unlike Unity, where it is null when no
        /// mouse is present.
        /// </summary>
        public new static Mouse current => instance;

        /// <summary>
        /// Unity's Mouse also has backButton, forwardButton and clickCount, which this stub lacks.
        /// </summary>
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        /// <summary>The wheel this frame (y up is away from the user).</summary>
        public Vector2Control scroll { get; }

        /// <summary>The button of that IMGUI number: 0 left, 1 right, 2 middle.</summary>
        internal ButtonControl Button(int index) => index == 1 ? rightButton : index == 2 ? middleButton : leftButton;
    }
}
