// Plain stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject), written from the project's callers; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of every engine object. A destroyed object compares equal to null.</summary>
    public class Object
    {
        static int nextInstanceId = 1;
        readonly int instanceId = nextInstanceId++;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            var an = IsNull(a);
            var bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name;

        /// <summary>Destroyed at the end of the frame, as the engine does.</summary>
        public static void Destroy(Object obj, float delay = 0f)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, delay);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() => destroyed = true;

        /// <summary>Keeps an object across scene loads; this stand-in has one scene, so nothing is unloaded.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindAnyObjectByType<T>() where T : Object =>
            EngineLoop.LiveObjects.OfType<T>().FirstOrDefault(o => !(o is Component c) || c.gameObject.activeInHierarchy);
    }

    /// <summary>An object in the world: a name, an active flag, a transform and components.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool selfActive = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            EngineLoop.Register(this);
            AddComponent(typeof(Transform));
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is stored and later compared as it is in this stub, unlike Unity, which
        /// reports an error when a tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any integer is stored in this stub, unlike Unity, which only accepts a layer from 0 to
        /// 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            var was = activeInHierarchy;
            selfActive = value;
            if (was != activeInHierarchy) transform.HierarchyActivationChanged(!was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type.GetCustomAttribute<DisallowMultipleComponent>(true) != null && GetComponent(type) != null)
            {
                Debug.LogError($"Can't add component '{type.Name}' to {name} because one is already there.");
                return null;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (needed != null && !needed.IsAbstract && GetComponent(needed) == null) AddComponent(needed);
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            EngineLoop.Register(c);
            c.OnAdded();
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.FindInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.FindAllInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.FindInParent<T>(includeInactive);

        /// <summary>Filled in by the physics part: an object with a renderer and the matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

        /// <summary>
        /// Only whole names are compared in this stub, so a name containing slashes has to match
        /// exactly, unlike Unity, which reads it as a path down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            EngineLoop.LiveObjects.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            var wasActive = activeInHierarchy;
            for (var i = components.Count - 1; i >= 0; i--) components[i].DestroyComponent(wasActive);
            destroyed = true;
            transform.SetParentInternal(null);
            EngineLoop.Unregister(this);
        }
    }

    /// <summary>Something attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.CompareTag(t);

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.FindInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.FindAllInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.FindInParent<T>(includeInactive);

        /// <summary>Right after construction, before Awake; lets engine parts size themselves.</summary>
        internal virtual void OnAdded() { }

        /// <summary>The object became active in the hierarchy (or the component was added to an active one).</summary>
        internal virtual void Activate() { awoken = true; }

        /// <summary>The object stopped being active in the hierarchy.</summary>
        internal virtual void Deactivate() { }

        internal virtual void DestroyComponent(bool wasActive)
        {
            if (destroyed) return;
            if (wasActive) Deactivate();
            destroyed = true;
            EngineLoop.Unregister(this);
        }

        internal override void DestroyNow()
        {
            // Destroying a Transform returns quietly in this stub, unlike Unity, which logs an
            // error that the Transform can't be destroyed.
            if (destroyed || this is Transform) return;
            DestroyComponent(owner.activeInHierarchy);
            owner.components.Remove(this);
        }
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        bool enabledFlag = true;
        internal bool onEnableSent;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (!awoken || destroyed) return;
                if (value && owner.activeInHierarchy) SendEnable();
                else if (!value) SendDisable();
            }
        }

        public bool isActiveAndEnabled => enabledFlag && !destroyed && owner != null && owner.activeInHierarchy;

        internal override void Activate()
        {
            var first = !awoken;
            awoken = true;
            if (first) Messages.Send(this, "Awake");
            if (destroyed || !owner.activeInHierarchy) return;
            if (enabledFlag) SendEnable();
        }

        internal override void Deactivate() { if (enabledFlag) SendDisable(); }

        void SendEnable()
        {
            if (onEnableSent) return;
            onEnableSent = true;
            OnBecameEnabled();
            Messages.Send(this, "OnEnable");
        }

        void SendDisable()
        {
            if (!onEnableSent) return;
            onEnableSent = false;
            OnBecameDisabled();
            Messages.Send(this, "OnDisable");
        }

        internal virtual void OnBecameEnabled() { }
        internal virtual void OnBecameDisabled() { }

        internal override void DestroyComponent(bool wasActive)
        {
            if (destroyed) return;
            if (wasActive) Deactivate();
            if (awoken) Messages.Send(this, "OnDestroy");
            destroyed = true;
            EngineLoop.Unregister(this);
        }
    }

    /// <summary>A handle on a running coroutine.</summary>
    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool finished;
        internal int lastStepFrame = -1;
        internal Coroutine waitingOn;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    /// <summary>A project script. The engine calls its messages by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            // Runs to its first yield right away, as the engine does.
            EngineLoop.StepCoroutine(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in coroutines) c.finished = true;
            coroutines.Clear();
        }

        internal override void Deactivate()
        {
            base.Deactivate();
            // Deactivating the object ends its coroutines; disabling the component alone does not.
            StopAllCoroutines();
        }

        internal override void DestroyComponent(bool wasActive)
        {
            StopAllCoroutines();
            base.DestroyComponent(wasActive);
        }

        public static void print(object message) => Debug.Log(message);
    }

    /// <summary>A data asset made in code.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
    }

    /// <summary>Sends the engine's messages by name to whatever declares them, public or private.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> cache = new Dictionary<(Type, string, int), MethodInfo>();

        public static MethodInfo Find(Type type, string message, int args)
        {
            var key = (type, message, args);
            if (cache.TryGetValue(key, out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == message && x.GetParameters().Length == args && !x.IsAbstract);
                if (m != null) break;
            }
            cache[key] = m;
            return m;
        }

        public static bool Has(object target, string message, int args = 0) => Find(target.GetType(), message, args) != null;

        /// <summary>Calls the message; an exception is logged, as the engine does, and does not stop the frame.</summary>
        public static object Send(object target, string message, params object[] args)
        {
            var m = Find(target.GetType(), message, args.Length);
            if (m == null) return null;
            try
            {
                var result = m.Invoke(target, args);
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }
}
