// Plain stand-in for the Unity engine (part: the input system's actions), written from the project's callers,
// not Unity's code. InputSystem.actions is the project's own actions asset (src/Settings/
// InputSystem_Actions.inputactions, in the input system's JSON format), bound to the stand-in's keyboard and mouse.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    /// <summary>The input system's entry point: the project-wide actions.</summary>
    public static class InputSystem
    {
        /// <summary>Where the project keeps its actions asset, relative to its src folder.</summary>
        internal const string AssetPath = "Settings/InputSystem_Actions.inputactions";

        static InputActionAsset actionsAsset;

        /// <summary>
        /// The project-wide actions, loaded from the project's asset on first use and enabled, as the engine
        /// does for the asset set in the project settings.
        /// </summary>
        public static InputActionAsset actions
        {
            get
            {
                if (actionsAsset == null)
                {
                    actionsAsset = LoadProjectActions();
                    actionsAsset.Enable();
                }
                return actionsAsset;
            }
            set => actionsAsset = value;
        }

        static InputActionAsset LoadProjectActions()
        {
            var file = FindAssetFile();
            if (file == null)
            {
                Debug.LogError("[InputSystem] no " + AssetPath + " found next to the program or in a src folder above it; the actions are empty");
                return new InputActionAsset { name = "InputSystem_Actions" };
            }
            var asset = InputActionAsset.FromJson(File.ReadAllText(file));
            if (string.IsNullOrEmpty(asset.name)) asset.name = Path.GetFileNameWithoutExtension(file);
            return asset;
        }

        /// <summary>
        /// The asset copied beside the program (the main assembly's build copies it), else src/Settings in the
        /// current folder or a folder above it or above the program.
        /// </summary>
        internal static string FindAssetFile()
        {
            foreach (var start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
            {
                if (string.IsNullOrEmpty(start)) continue;
                var beside = Path.Combine(start, AssetPath);
                if (File.Exists(beside)) return beside;
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    var candidate = Path.Combine(dir.FullName, "src", AssetPath);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            return null;
        }

        /// <summary>Resolves a binding path ("&lt;Keyboard&gt;/space", "&lt;Mouse&gt;/delta") to a control, or null.</summary>
        internal static InputControl ResolvePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var slash = path.IndexOf('/', 1);
            if (slash < 0) return null;
            var deviceName = path.Substring(0, slash).Trim('<', '>', '/');
            var controlName = path.Substring(slash + 1);
            InputDevice device = deviceName.Equals("Keyboard", StringComparison.OrdinalIgnoreCase) ? Keyboard.current
                : deviceName.Equals("Mouse", StringComparison.OrdinalIgnoreCase) || deviceName.Equals("Pointer", StringComparison.OrdinalIgnoreCase) ? (InputDevice)Mouse.current
                : null;
            return device?.Control(controlName);
        }
    }

    /// <summary>An actions asset: maps of actions, read from the input system's JSON.</summary>
    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> maps = new List<InputActionMap>();

        public bool enabled => maps.Count > 0 && maps.All(m => m.enabled);

        /// <summary>Reads an asset in the input system's JSON format: "maps", each with "actions" and "bindings".</summary>
        public static InputActionAsset FromJson(string json)
        {
            var root = JObject.Parse(json);
            var asset = new InputActionAsset { name = (string)root["name"] ?? "" };
            foreach (var mapJson in root["maps"] as JArray ?? new JArray())
            {
                var map = new InputActionMap((string)mapJson["name"] ?? "") { asset = asset };
                foreach (var a in mapJson["actions"] as JArray ?? new JArray())
                {
                    Enum.TryParse((string)a["type"] ?? "Value", true, out InputActionType type);
                    var action = new InputAction((string)a["name"] ?? "", type) { expectedControlType = (string)a["expectedControlType"] ?? "" };
                    map.AddAction(action);
                }
                InputAction.Composite composite = null;
                foreach (var b in mapJson["bindings"] as JArray ?? new JArray())
                {
                    var action = map.FindAction((string)b["action"] ?? "");
                    var path = (string)b["path"] ?? "";
                    if (action == null) continue;
                    if ((bool?)b["isComposite"] == true)
                    {
                        composite = new InputAction.Composite(path);
                        action.composites.Add(composite);
                    }
                    else if ((bool?)b["isPartOfComposite"] == true)
                        composite?.AddPart((string)b["name"] ?? "", path);
                    else
                    {
                        composite = null;
                        action.AddBinding(path);
                    }
                }
                asset.maps.Add(map);
            }
            return asset;
        }

        /// <summary>An action by "Map/Action" or by its name in any map.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = null;
            var slash = actionNameOrId?.IndexOf('/') ?? -1;
            if (slash >= 0)
                found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else if (actionNameOrId != null)
                found = maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            if (found == null && throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return found;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var map = maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (map == null && throwIfNotFound)
                throw new ArgumentException($"No action map '{nameOrId}' in '{name}'", nameof(nameOrId));
            return map;
        }

        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);

        public void Enable() { foreach (var m in maps) m.Enable(); }
        public void Disable() { foreach (var m in maps) m.Disable(); }
    }

    /// <summary>A named set of actions.</summary>
    public sealed class InputActionMap
    {
        readonly List<InputAction> list = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name ?? ""; }

        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public IReadOnlyList<InputAction> actions => list;
        public bool enabled => list.Count > 0 && list.All(a => a.enabled);

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name, type, binding);
            AddAction(action);
            return action;
        }

        internal void AddAction(InputAction action)
        {
            action.actionMap = this;
            list.Add(action);
        }

        public InputAction FindAction(string actionName, bool throwIfNotFound = false)
        {
            var a = list.FirstOrDefault(x => string.Equals(x.name, actionName, StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound) throw new ArgumentException($"No action '{actionName}' in map '{name}'", nameof(actionName));
            return a;
        }

        public void Enable() { foreach (var a in list) a.Enable(); }
        public void Disable() { foreach (var a in list) a.Disable(); }
    }

    /// <summary>
    /// An action bound to controls. Buttons are pressed while a bound control is; a Vector2 value comes from
    /// its 2D vector composites (up/down/left/right keys) or from a bound vector control (a mouse delta).
    /// When several bindings are actuated, the most actuated one gives the value, as the input system does.
    /// </summary>
    public class InputAction
    {
        /// <summary>The actions whose state InputState.BeginFrame updates each frame.</summary>
        static readonly List<WeakReference<InputAction>> all = new List<WeakReference<InputAction>>();

        internal readonly List<InputControl> controls = new List<InputControl>();
        internal readonly List<Composite> composites = new List<Composite>();
        readonly List<string> bindingPaths = new List<string>();

        bool pressed;
        int pressedFrame = -1;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name ?? "";
            this.type = type;
            this.expectedControlType = expectedControlType ?? "";
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
            lock (all) all.Add(new WeakReference<InputAction>(this));
        }

        public string name { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; internal set; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        /// <summary>The binding paths, composite parts included.</summary>
        public IEnumerable<string> bindings => bindingPaths.Concat(composites.SelectMany(c => c.parts.Select(p => p.path)));

        public void Enable() => enabled = true;

        public void Disable()
        {
            enabled = false;
            pressed = false;
        }

        /// <summary>Binds a control path; an unknown path binds nothing and is reported.</summary>
        public void AddBinding(string path)
        {
            bindingPaths.Add(path);
            var control = InputSystem.ResolvePath(path);
            if (control != null) controls.Add(control);
            else Debug.LogWarning($"[InputSystem] action '{name}': the stand-in has no control '{path}'");
        }

        public bool IsPressed() => enabled && pressed;
        public bool WasPressedThisFrame() => enabled && pressedFrame == InputState.Frame;

        /// <summary>The value as T: Vector2 for vector actions, float for buttons (1 while pressed).</summary>
        public T ReadValue<T>() where T : struct
        {
            object value;
            if (typeof(T) == typeof(Vector2)) value = enabled ? ReadVector2() : Vector2.zero;
            else if (typeof(T) == typeof(Vector3)) value = (Vector3)(enabled ? ReadVector2() : Vector2.zero);
            else if (typeof(T) == typeof(float)) value = enabled ? ReadFloat() : 0f;
            else if (typeof(T) == typeof(bool)) value = IsPressed();
            else if (typeof(T) == typeof(int)) value = enabled ? (int)ReadFloat() : 0;
            else throw new InvalidOperationException($"Cannot read a value of type {typeof(T).Name} from action '{name}'");
            return (T)value;
        }

        Vector2 ReadVector2()
        {
            var best = Vector2.zero;
            foreach (var c in composites)
            {
                var v = c.Read();
                if (v.sqrMagnitude > best.sqrMagnitude) best = v;
            }
            foreach (var c in controls)
            {
                var v = c is Vector2Control vc ? vc.ReadValue() : new Vector2(c.Magnitude, 0f);
                if (v.sqrMagnitude > best.sqrMagnitude) best = v;
            }
            return best;
        }

        float ReadFloat()
        {
            if (expectedControlType == "Vector2") return ReadVector2().magnitude;
            return Magnitude();
        }

        float Magnitude()
        {
            var m = 0f;
            foreach (var c in controls) m = Mathf.Max(m, c.Magnitude);
            foreach (var c in composites) m = Mathf.Max(m, c.Read().magnitude);
            return m;
        }

        bool AnyButtonPressedThisFrame()
        {
            foreach (var c in controls)
                if (c is ButtonControl b && b.wasPressedThisFrame) return true;
            foreach (var c in composites)
                foreach (var p in c.parts)
                    if (p.control is ButtonControl b && b.wasPressedThisFrame) return true;
            return false;
        }

        /// <summary>
        /// Called once a frame after the devices changed: an action is pressed while it is actuated past half
        /// way, and a press and release inside one frame still counts as pressed this frame.
        /// </summary>
        void UpdateState()
        {
            if (!enabled) return;
            var was = pressed;
            pressed = Magnitude() >= 0.5f;
            if (!was && (pressed || AnyButtonPressedThisFrame())) pressedFrame = InputState.Frame;
        }

        internal static void UpdateAll()
        {
            lock (all)
            {
                all.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var w in all)
                    if (w.TryGetTarget(out var a)) a.UpdateState();
            }
        }

        internal static void ResetAll()
        {
            lock (all)
                foreach (var w in all)
                    if (w.TryGetTarget(out var a)) { a.pressed = false; a.pressedFrame = -1; }
        }

        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;

        /// <summary>A 2D vector composite: four keys make a direction, normalised when two are held.</summary>
        internal sealed class Composite
        {
            internal readonly List<(string part, string path, InputControl control)> parts = new List<(string, string, InputControl)>();

            public Composite(string kind) { this.kind = kind; }

            public string kind { get; }

            public void AddPart(string part, string path)
            {
                var control = InputSystem.ResolvePath(path);
                if (control == null) Debug.LogWarning($"[InputSystem] the stand-in has no control '{path}'");
                parts.Add((part, path, control));
            }

            float Part(string part)
            {
                var m = 0f;
                foreach (var p in parts)
                    if (string.Equals(p.part, part, StringComparison.OrdinalIgnoreCase) && p.control != null)
                        m = Mathf.Max(m, p.control.Magnitude);
                return m;
            }

            public Vector2 Read()
            {
                var v = new Vector2(Part("right") - Part("left"), Part("up") - Part("down"));
                return v.sqrMagnitude > 1f ? v.normalized : v;
            }
        }
    }
}
