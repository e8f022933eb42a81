// Plain stand-in for the Unity engine's player loop, written from the project's callers; not Unity's code.
// The runner and the tests drive it: Boot starts the world, Frame runs one frame of 1/60 s.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>The engine's main loop: messages, coroutines, async continuations and deferred destroys.</summary>
    public static class EngineLoop
    {
        public const float FrameTime = 1f / 60f;

        static readonly List<Object> live = new List<Object>();
        static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        static readonly MainLoopContext context = new MainLoopContext();
        static readonly List<Action> nextFrame = new List<Action>();
        static int mainThreadId = -1;
        static readonly System.Diagnostics.Stopwatch wall = System.Diagnostics.Stopwatch.StartNew();
        static double lastFrameAt;

        // Destroyed objects leave the list as they are destroyed.
        internal static IEnumerable<Object> LiveObjects => live;
        internal static void Register(Object o) => live.Add(o);
        internal static void Unregister(Object o) => live.Remove(o);

        /// <summary>True once Boot has run.</summary>
        public static bool Booted { get; private set; }

        /// <summary>
        /// Starts the world as the engine does for a player build: clears what a previous start left,
        /// then calls the assembly's RuntimeInitializeOnLoadMethod methods, SubsystemRegistration first and
        /// AfterSceneLoad last.
        /// </summary>
        public static void Boot(params Assembly[] assemblies)
        {
            EnterMainThread();
            DestroyAll();
            live.Clear();
            pendingDestroy.Clear();
            nextFrame.Clear();
            context.Clear();
            Time.Reset();
            // Every start draws the same numbers, as a freshly started program here does.
            Random.InitState(Random.DefaultSeed);
            InputState.Reset();
            PlayerPrefs.Reload();
            Booted = true;
            var methods = assemblies.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null && x.m.GetParameters().Length == 0)
                .ToList();
            foreach (var load in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                         RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad })
                foreach (var (m, _) in methods.Where(x => x.a.loadType == load))
                {
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                }
        }

        /// <summary>
        /// Ends the running world as the engine does when the player quits: every object is destroyed (OnDisable,
        /// OnDestroy), then PlayerPrefs are written to disk. Call it before pointing the setting at another data folder.
        /// </summary>
        public static void Quit()
        {
            if (!Booted) return;
            EnterMainThread();
            DestroyAll();
            PlayerPrefs.Save();
            Booted = false;
        }

        static void DestroyAll()
        {
            foreach (var o in live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) o.DestroyNow();
        }

        /// <summary>Makes the calling thread the main thread, with the engine's SynchronizationContext.</summary>
        public static void EnterMainThread()
        {
            mainThreadId = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        internal static bool OnMainThread => Environment.CurrentManagedThreadId == mainThreadId;

        /// <summary>Runs frames until that much game time has passed.</summary>
        public static void RunFor(float seconds)
        {
            var frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime));
            for (var i = 0; i < frames; i++) Frame();
        }

        /// <summary>Runs frames until the condition holds or the game time runs out; true when it held.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            var end = Time.time + maxSeconds;
            while (!condition())
            {
                if (Time.time >= end) return false;
                Frame();
            }
            return true;
        }

        static List<MonoBehaviour> Scripts() =>
            live.OfType<MonoBehaviour>()
                .OrderBy(b => ExecutionOrder(b.GetType()))
                .ToList();

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        static int ExecutionOrder(Type t)
        {
            if (!orders.TryGetValue(t, out var o))
                orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        /// <summary>One frame: input, physics, Start, Update, coroutines, continuations, LateUpdate, OnGUI, destroys.</summary>
        public static void Frame()
        {
            EnterMainThread();
            // Frames run as fast as they can, but while a web request is out they keep to the wall clock, as in the
            // engine, so that a wait of so many game seconds gives the server that much real time to answer.
            if (Networking.UnityWebRequest.InFlight > 0)
            {
                var early = lastFrameAt + FrameTime - wall.Elapsed.TotalSeconds;
                if (early > 0) Thread.Sleep(TimeSpan.FromSeconds(early));
            }
            lastFrameAt = wall.Elapsed.TotalSeconds;
            Time.Advance(FrameTime);
            InputState.BeginFrame();
            Physics.Step(Time.deltaTime);

            // Scripts added during this frame's Update get their Start and first Update next frame.
            var scripts = Scripts();
            // Reused for LateUpdate too: a script added since has not started, so it would be skipped there anyway.
            foreach (var b in scripts)
            {
                if (b.destroyed || b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                Messages.Send(b, "Start");
            }
            foreach (var b in scripts)
                if (b.started && b.isActiveAndEnabled) Messages.Send(b, "Update");

            var due = nextFrame.ToList();
            nextFrame.Clear();
            foreach (var a in due) Run(a);
            foreach (var b in live.OfType<MonoBehaviour>().ToList())
                foreach (var co in b.coroutines.ToList())
                    if (co.lastStepFrame != Time.frameCount) StepCoroutine(co);
            context.Pump();

            foreach (var b in scripts)
                if (b.started && b.isActiveAndEnabled) Messages.Send(b, "LateUpdate");

            GUIFrame.Run(Scripts().Where(b => Messages.Has(b, "OnGUI")).ToList());

            var now = Time.time;
            foreach (var d in pendingDestroy.Where(p => p.at <= now).ToList())
            {
                pendingDestroy.Remove(d);
                d.obj.DestroyNow();
            }
        }

        static void Run(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroy.Add((obj, Time.time + delay));

        /// <summary>Runs the action at the next frame, on the main loop.</summary>
        internal static void OnNextFrame(Action a) => nextFrame.Add(a);

        /// <summary>Runs the action on the main loop between frames; callable from any thread.</summary>
        internal static void Post(Action a) => context.Post(_ => a(), null);

        /// <summary>Runs a coroutine to its next yield; a yielded IEnumerator runs as a nested coroutine.</summary>
        internal static void StepCoroutine(Coroutine co)
        {
            co.lastStepFrame = Time.frameCount;
            while (!co.finished)
            {
                var owner = co.owner;
                if (owner == null || !owner.gameObject.activeInHierarchy) { Finish(co); return; }
                if (co.waitingOn != null)
                {
                    if (!co.waitingOn.finished) return;
                    co.waitingOn = null;
                }
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    case Coroutine other: co.waitingOn = other; continue;
                    default: return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            co.finished = true;
            co.owner?.coroutines.Remove(co);
        }

        /// <summary>Queues continuations from any thread and runs them on the main loop between frames.</summary>
        sealed class MainLoopContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (OnMainThread) d(state);
                else
                {
                    using var done = new ManualResetEventSlim();
                    queue.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;

            public void Clear() { while (queue.TryDequeue(out _)) { } }

            public void Pump()
            {
                // Only what was queued before this pump runs now; what those queue runs next frame.
                var n = queue.Count;
                for (var i = 0; i < n && queue.TryDequeue(out var item); i++)
                {
                    try { item.cb(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
