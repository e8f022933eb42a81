using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Platform.Programs;
using UnityEngine;
using MoonSharp.Interpreter;

namespace Platform.Agents.Scripting
{
    /// <summary>
    /// Loads and runs a game's <b>play program</b>: a small Lua file that drives a
    /// running game — on(event, fn) handlers plus observe/manifest/memory/act.
    /// One per scene; it subscribes to the playable's Emitted bus and ticks each frame.
    /// Built fresh per run, errors are contained per handler and reported through
    /// OnOutput, and the agent's memory persists to disk per program id so play
    /// never starts blind after a restart.
    /// </summary>
    public class PlayScriptRunner : MonoBehaviour
    {
        /// <summary>Lua instructions a single handler may run before it is cut off.</summary>
        [Tooltip("Lua instructions a single handler may run before it is cut off.")]
        [SerializeField] private long handlerInstructionLimit = 200000;

        private IAgentPlayable game;
        private Script script;
        private Table handlers;                // event name -> handler function
        private JObject memory;
        private bool memoryDirty;
        private static PlayScriptRunner instance;

        /// <summary>True while a play program is running.</summary>
        public bool IsActive => game != null;
        /// <summary>Program id of the current run, or null.</summary>
        public string ActiveProgramId { get; private set; }
        /// <summary>Handler failures (errors and cut-offs) since the program was last run.</summary>
        public int HandlerErrors { get; private set; }
        /// <summary>Console lines (print/log) and handler errors surface here.</summary>
        public event Action<string, bool> OnOutput;

        public static PlayScriptRunner Instance
        {
            get
            {
                // A scene copy found by search wins; a new GameObject is only created when none
                // exists.
                if (instance == null) instance = FindAnyObjectByType<PlayScriptRunner>();
                if (instance == null) instance = new GameObject("Play Script Runner").AddComponent<PlayScriptRunner>();
                return instance;
            }
        }

        /// <summary>Where a program id's play script lives. An explicit "play_" prefix keeps the
        /// game-play files apart from the turn programs.</summary>
        public static string ScriptPath(string programId) =>
            Path.Combine(Application.persistentDataPath, "play_" + programId + ".lua");
        private static string MemoryPath(string programId) =>
            Path.Combine(Application.persistentDataPath, "play_" + programId + "_memory.json");

        /// <summary>Reads a program id's saved play script, or null when there is none.</summary>
        public static string LoadScript(string programId)
        {
            try { if (File.Exists(ScriptPath(programId))) return File.ReadAllText(ScriptPath(programId)); }
            catch (Exception e) { Debug.LogWarning($"[PlayScript] Could not read {ScriptPath(programId)}: {e.Message}"); }
            return null;
        }

        /// <summary>True when the program id has a non-empty play script other than the placeholder.</summary>
        public static bool HasScript(string programId)
        {
            var code = LoadScript(programId);
            // The placeholder is compared after trimming both sides, so only whitespace
            // differences around it are ignored.
            return !string.IsNullOrWhiteSpace(code) && code.Trim() != "-- No play program for this game yet.\n-- Read the game's manifest (Manifest button, or read_manifest / describe its\n-- entrance), then write on(event, fn) handlers here. Examples has one per level.\n".Trim();
        }

        /// <summary>Persists a program id's play script.</summary>
        public static void SaveScript(string programId, string code)
        {
            try { File.WriteAllText(ScriptPath(programId), code ?? ""); }
            catch (Exception e) { Debug.LogWarning($"[PlayScript] Could not save {ScriptPath(programId)}: {e.Message}"); }
        }

        /// <summary>Starts running a play program: subscribe to the game's events, restore
        /// memory, load and run the script, then deliver enter.</summary>
        public void Begin(IAgentPlayable playable, string programId)
        {
            // Ending first unsubscribes from the previous playable and saves its memory under the
            // old program id before ActiveProgramId is overwritten.
            End();
            game = playable;
            ActiveProgramId = programId;
            // The subscription is made before the script loads, but Dispatch ignores events until
            // script and handlers are set by RunScript.
            game.Emitted += Dispatch;
            memory = LoadMemory(programId);
            var code = LoadScript(programId);
            if (code == null)
            {
                Emit($"✖ no play program for '{programId}'", true);
                // End is needed here because game is already set and subscribed; without it the
                // runner would report IsActive with no script.
                End();
                return;
            }
            RunScript(code);
        }

        /// <summary>Re-runs the current play program from its saved source.</summary>
        public void Restart()
        {
            if (game == null) return;
            Emit($"↻ Reloading play program", false);
            // A script deleted since Begin runs as an empty program, so the run continues with no
            // handlers instead of ending.
            RunScript(LoadScript(ActiveProgramId) ?? "");
        }

        /// <summary>Stops the running program: unsubscribes, flushes memory, clears every
        /// handler.</summary>
        public void End()
        {
            if (game == null) return;
            game.Emitted -= Dispatch;
            // Memory is saved while ActiveProgramId is still set, because SaveMemory writes
            // nothing when the id is null.
            SaveMemory();
            game = null;
            script = null;
            handlers = null;
            Emit($"■ Play program ended", false);
            // The id is cleared after the ended message so OnOutput listeners can still read it
            // while handling that line.
            ActiveProgramId = null;
        }

        private void OnDisable() => End();

        // ---- the run --------------------------------------------------------

        private void RunScript(string code)
        {
            // Restart reuses the same memory JObject but builds a new Script and handler table, so
            // handlers from the old run never fire again.
            HandlerErrors = 0;
            script = new Script(CoreModules.Preset_SoftSandbox);   // safe global + table/string/math
            script.Options.DebugPrint = line => Emit(line, false);

            // Handlers live in a C# held table rather than Lua globals, so a script cannot reach
            // or replace the table directly.
            handlers = new Table(script);
            RegisterApi(script);

            try
            {
                // Run the program's top level in a bounded coroutine too: a while-true
                // loop there must halt like any handler, not freeze the editor.
                var chunk = script.LoadString(code, globalTable: null, codeFriendlyName: "play");
                var co = script.CreateCoroutine(chunk);
                // AutoYieldCounter makes the coroutine yield after this many instructions; a state
                // other than Dead after Resume means the limit was hit, not that the chunk
                // finished.
                co.Coroutine.AutoYieldCounter = handlerInstructionLimit;
                co.Coroutine.Resume();
                if (co.Coroutine.State != CoroutineState.Dead)
                    Emit("✖ the play program's top level ran too long and was cut off (use on() handlers, not loops)", true);
                else
                {
                    Emit($"▶ Play program running for '{ActiveProgramId}'", false);
                    // enter is only delivered once the top level has finished, so handlers
                    // registered by on() at the top level exist before the first event.
                    Dispatch(new GameEvent("enter", new JObject(), Time.time));
                }
            }
            catch (InterpreterException e) { Emit("✖ " + (e.DecoratedMessage ?? e.Message), true); }
            catch (Exception e) { Debug.LogException(e); Emit("✖ " + e.Message, true); }
        }

        private void Update()
        {
            if (game == null) return;
            Dispatch(new GameEvent("tick", new JObject { ["dt"] = Time.deltaTime }, Time.time));
            // Memory is written at most once every 120 frames while dirty; End always flushes, so
            // at most that window is lost on a crash.
            if (memoryDirty && Time.frameCount % 120 == 0) SaveMemory();
        }

        private void Dispatch(GameEvent e)
        {
            if (script == null || handlers == null) return;
            var t = handlers.Get(e.Name);
            if (t.Type != DataType.Function) return;
            var data = LuaAgentRunner.FromJson(script, e.Data ?? new JObject());
            // A "time" key set by the caller is overwritten by the event's time; non-table data
            // gets no time field.
            if (data.Type == DataType.Table) data.Table["time"] = e.Time;
            // Each delivery runs as a coroutine: a handler that never returns is cut off
            // after handlerInstructionLimit instructions instead of freezing the editor.
            try
            {
                var co = script.CreateCoroutine(t);
                co.Coroutine.AutoYieldCounter = handlerInstructionLimit;
                co.Coroutine.Resume(data);
                // Any state but Dead here means the handler was cut off by AutoYieldCounter; the
                // suspended coroutine is dropped, so a later event never resumes it.
                if (co.Coroutine.State != CoroutineState.Dead)
                {
                    HandlerErrors++;
                    Emit($"✖ on('{e.Name}') ran too long and was cut off", true);
                }
            }
            catch (InterpreterException ex)
            {
                HandlerErrors++;
                Emit($"✖ on('{e.Name}'): " + (ex.DecoratedMessage ?? ex.Message), true);
            }
            catch (Exception ex) { HandlerErrors++; Debug.LogException(ex); Emit($"✖ on('{e.Name}'): {ex.Message}", true); }
        }

        private void Emit(string line, bool isError) => OnOutput?.Invoke(line, isError);

        // ---- the Lua API ----------------------------------------------------

        private void RegisterApi(Script s)
        {
            var g = s.Globals;
            // on(event, fn) — register a handler
            g["on"] = (Action<string, DynValue>)((name, fn) =>
            {
                if (fn.Type != DataType.Function)
                    throw new ScriptRuntimeException("on(event, fn): fn must be a function");
                // A second on() for the same event replaces the first; only one handler per event
                // name is kept.
                handlers[name] = fn;
            });
            // log(...) — a line in the game's debug console
            g["log"] = DynValue.NewCallback((ctx, args) =>
            {
                var parts = new List<string>();
                for (int i = 0; i < args.Count; i++)
                {
                    var v = args[i];
                    parts.Add(v.Type == DataType.Table ? LuaAgentRunner.ToJsonValue(v).ToString(Newtonsoft.Json.Formatting.None) : v.ToPrintString());
                }
                Emit(string.Join("\t", parts), false);
                return DynValue.Nil;
            });
            // game.* — the agent-facing surface
            var gm = new Table(s);
            gm["time"] = (Func<double>)(() => Time.time);
            gm["observe"] = (Func<DynValue>)(() => LuaAgentRunner.FromJson(s, game?.Observe() ?? new JObject()));
            gm["manifest"] = (Func<DynValue>)(() => LuaAgentRunner.FromJson(s, game?.Manifest.ToJson() ?? new JObject()));
            gm["start"] = (Func<DynValue, DynValue>)(args => Act("start", args));
            gm["swing"] = (Func<DynValue, DynValue>)(args => Act("swing", args));
            gm["take"]  = (Func<DynValue, DynValue>)(args => Act("take", args));
            gm["quit"]  = (Func<DynValue, DynValue>)(args => Act("quit", args));
            // game.act(name, args) and any other game.* verb:
            gm["act"] = (Func<string, DynValue, DynValue>)((name, args) => Act(name, args));
            var mm = new Table(s);
            // __index is only consulted for keys missing from gm, so game.foo(args) becomes
            // Act("foo", args) while the named verbs above take precedence.
            mm["__index"] = (Func<Table, DynValue, DynValue>)((t, key) =>
            {
                if (key.Type != DataType.String) return DynValue.Nil;
                // Only the first argument is passed on; with none, Act gets Nil and sends an empty
                // JSON object.
                return DynValue.NewCallback((ctx, args) => Act(key.String, args.Count > 0 ? args[0] : DynValue.Nil));
            });
            gm.MetaTable = mm;
            g["game"] = gm;
            // remember/recall — the agent's memory in its own namespace
            g["remember"] = (Action<string, DynValue>)((key, value) =>
            {
                JToken t;
                // Strings and other non-table, non-number, non-boolean values are stored as their
                // print string, so functions come back from recall as text.
                if (value.Type == DataType.Table) t = LuaAgentRunner.ToJsonValue(value);
                else if (value.Type == DataType.Number) t = new JValue(value.Number);
                else if (value.Type == DataType.Boolean) t = new JValue(value.Boolean);
                else if (value.Type == DataType.Nil) t = JValue.CreateNull();
                else t = new JValue(value.ToPrintString());
                // A key stored twice keeps only the latest value; storing nil keeps the key with a
                // JSON null.
                memory[key] = t;
                memoryDirty = true;
            });
            g["recall"] = (Func<string, DynValue>)(key =>
                memory.TryGetValue(key, out var t) ? LuaAgentRunner.FromJson(s, t) : DynValue.Nil);
            // forget_all only marks the memory dirty; the file on disk is rewritten with the empty
            // object at the next save.
            g["forget_all"] = (Action)(() => { memory = new JObject(); memoryDirty = true; });
        }

        private DynValue Act(string action, DynValue args)
        {
            // Every action returns a pair: true and "ok" on success, or false and an error string.
            if (game == null) return DynValue.NewTuple(DynValue.False, DynValue.NewString("not in a game"));
            var json = args != null && args.Type == DataType.Table ? LuaAgentRunner.ToJson(args.Table) : new JObject();
            var err = game.Act(action, json);
            if (err != null) return DynValue.NewTuple(DynValue.False, DynValue.NewString(err));
            return DynValue.NewTuple(DynValue.True, DynValue.NewString("ok"));
        }

        // ---- memory ---------------------------------------------------------

        private static JObject LoadMemory(string programId)
        {
            // A corrupt or unreadable memory file is logged and replaced by an empty memory; the
            // empty one overwrites it at the next save.
            try { if (File.Exists(MemoryPath(programId))) return JObject.Parse(File.ReadAllText(MemoryPath(programId))); }
            catch (Exception e) { Debug.LogWarning($"[PlayScript] Could not read memory: {e.Message}"); }
            return new JObject();
        }

        private void SaveMemory()
        {
            if (memory == null || ActiveProgramId == null) return;
            try { File.WriteAllText(MemoryPath(ActiveProgramId), memory.ToString()); memoryDirty = false; }
            catch (Exception e) { Debug.LogWarning($"[PlayScript] Could not save memory: {e.Message}"); }
        }
    }
}
