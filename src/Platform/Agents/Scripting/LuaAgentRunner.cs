using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MoonSharp.Interpreter;
using Newtonsoft.Json.Linq;
using Platform.Agents.Llm;
using Platform.Agents.Mcp;
using Platform.World;
using UnityEngine;

namespace Platform.Agents.Scripting
{
    /// <summary>
    /// Runs Lua scripts against one agent — on any agent, player or not
    /// (<see cref="agentId"/>, default "<c>agent</c>", the autopilot).
    ///
    /// A script calls the agent's tool belt through a tiny Lua API
    /// (currently hardwired; see <c>Prelude</c>):
    ///   move_to(x, z)  interact(id)  pick_up(id)  drop()  wait(s) ...
    /// Those calls don't do the work themselves: they go through the same MCP
    /// tools the AI agent uses, and the script coroutine parks until the tool
    /// reports (it takes several frames to walk somewhere). So a script runs,
    /// looks and walks exactly like an agent, just a predictable one.
    /// </summary>
    public class LuaAgentRunner : MonoBehaviour
    {
        /// <summary>The agent this runner drives, by id.</summary>
        [SerializeField] private string agentId = "agent";

        /// <summary>Lua instructions to run per frame before pausing until the next frame.</summary>
        [Tooltip("Lua instructions to run per frame before pausing until the next frame.")]
        [SerializeField] private long instructionsPerFrame = 20_000;

        public enum RunState
        {
            Idle,
            Running,
            WaitingForAction, // parked on an agent action, e.g. walking
            Finished,
            Failed,
            Stopped,
        }

        public RunState State { get; private set; }

        /// <summary>The reason a script gave to done(), or null.</summary>
        public string DoneReason { get; private set; }
        /// <summary>The action a running script is parked on (e.g. "move_to"), or null.</summary>
        public string CurrentAction { get; private set; }

        /// <summary>JSON to Lua values: objects and arrays become tables.</summary>
        internal static MoonSharp.Interpreter.DynValue FromJson(Script s, JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var table = new Table(s);
                    foreach (var pair in (JObject)token)
                        table[pair.Key] = FromJson(s, pair.Value);
                    return MoonSharp.Interpreter.DynValue.NewTable(table);
                case JTokenType.Array:
                    var list = new Table(s);
                    foreach (var item in (JArray)token)
                        list.Append(FromJson(s, item));
                    return MoonSharp.Interpreter.DynValue.NewTable(list);
                case JTokenType.Integer:
                case JTokenType.Float:
                    // JSON integers become Lua doubles. An integer above 2^53 loses precision.
                    return MoonSharp.Interpreter.DynValue.NewNumber((double)token);
                case JTokenType.Boolean:
                    return MoonSharp.Interpreter.DynValue.NewBoolean((bool)token);
                case JTokenType.String:
                    return MoonSharp.Interpreter.DynValue.NewString((string)token);
                // JSON null and any other token type become nil. A nil value assigned to a table
                // key leaves that key absent.
                default:
                    return MoonSharp.Interpreter.DynValue.Nil;
            }
        }

        /// <summary>A Lua table back to JSON, for scene edits: scene objects are maps of
        /// scalars and lists.</summary>
        internal static JObject ToJson(Table table)
        {
            var o = new JObject();
            if (table == null) return o;
            foreach (var pair in table.Pairs)
            {
                // Keys that are not strings are skipped, so an array-style Lua table given where an
                // object is wanted serialises as an empty object; a field's list is an array.
                if (pair.Key.Type != MoonSharp.Interpreter.DataType.String) continue;
                o[pair.Key.String] = ToJsonValue(pair.Value);
            }
            return o;
        }

        /// <summary>One Lua value as JSON; a list (a table with items from 1 up) becomes an array.</summary>
        internal static JToken ToJsonValue(MoonSharp.Interpreter.DynValue value) => value.Type switch
        {
            MoonSharp.Interpreter.DataType.Number => new JValue(value.Number),
            MoonSharp.Interpreter.DataType.Boolean => new JValue(value.Boolean),
            MoonSharp.Interpreter.DataType.String => new JValue(value.String),
            MoonSharp.Interpreter.DataType.Table => value.Table.Length > 0
                ? new JArray(Enumerable.Range(1, value.Table.Length).Select(i => ToJsonValue(value.Table.Get(i))))
                : ToJson(value.Table),
            _ => JValue.CreateNull(),
        };

        /// <summary>A tool-call outcome back to Lua: the reply's JSON, or errors,
        /// failed actions and unknown nouns as Lua nil plus a message.</summary>
        private static MoonSharp.Interpreter.DynValue JsonResult(Script s, Task<ToolResult> task)
        {
            // A task that has not completed is treated as an error rather than waited on, because
            // these query helpers return within the same Lua call. Only a tool that answers
            // synchronously yields data.
            var r = task.IsCompleted ? task.Result : ToolResult.Error("not available");
            if (r.IsError)
                return MoonSharp.Interpreter.DynValue.NewTuple(MoonSharp.Interpreter.DynValue.Nil,
                    MoonSharp.Interpreter.DynValue.NewString(r.FirstText));
            // A reply that is not JSON is returned as the raw string instead of nil.
            try { return FromJson(s, JToken.Parse(r.FirstText)); }
            catch (Exception) { return MoonSharp.Interpreter.DynValue.NewString(r.FirstText); }
        }

        private const string Prelude =
            "\n" +
            "local __start = __start\n" +
            "local function act(name, args) __start(name, args); return coroutine.yield() end\n" +
            "function move_to(a, b)\n" +
            "  if b ~= nil then return act('move_to', {x = a, z = b}) end\n" +
            "  return act('move_to', {entity = a})\n" +
            "end\n" +
            "function run_to(a, b)\n" +
            "  if b ~= nil then return act('move_to', {x = a, z = b, sprint = true}) end\n" +
            "  return act('move_to', {entity = a, sprint = true})\n" +
            "end\n" +
            "function look_at(id)   return act('look_at', {entity = id}) end\n" +
            "function interact(id)  return act('interact', {entity = id}) end\n" +
            "function pick_up(id)   return act('pick_up', {entity = id}) end\n" +
            "function drop()        return act('drop', {}) end\n" +
            "function throw(at)     return act('throw', {at = at}) end\n" +
            "function jump()        return act('jump', {}) end\n" +
            "function wait(seconds) return act('wait', {seconds = seconds or 1}) end\n" +
            "function next_frame()  coroutine.yield() end\n" +
            "-- End the script for good: the autopilot rests instead of running it again (a one-shot script's last line).\n" +
            "function done(reason)  __done(reason == nil and 'done' or tostring(reason)); coroutine.yield() end\n" +
            "-- Hybrid: consult the LLM configured in the Agent tab. Returns its text answer, or nil plus an error.\n" +
            "function ask(question) __ask(tostring(question)); return coroutine.yield() end\n";

        private void OnDisable()
        {
            Stop();
        }

        /// <summary>Run a Lua snippet against this agent, replacing any current run.</summary>
        public void Run(string code)
        {
            // Any earlier run is torn down first, including stopping its in-flight action. The
            // state reset below then overwrites the Stopped state that Stop() may have set.
            Stop();
            State = RunState.Running;
            CurrentAction = null;
            DoneReason = null;

            // The soft sandbox keeps out file and OS access. The Dynamic module is added to that
            // preset.
            script = new Script(CoreModules.Preset_SoftSandbox | CoreModules.Dynamic);
            // print() appears in the Agent panel.
            script.Options.DebugPrint = line => Emit(line);
            RegisterApi(script);

            try
            {
                // The prelude must load into the same Script before the user code, because the
                // user code calls its globals (move_to, done, ask, and so on).
                script.DoString(Prelude, codeFriendlyName: "prelude");
                var fn = script.LoadString(code, codeFriendlyName: "script");
                coroutine = script.CreateCoroutine(fn);
                // With this counter set, MoonSharp auto-yields the coroutine once this many
                // instructions have run. A tight loop therefore spreads across frames instead of
                // freezing Update.
                coroutine.Coroutine.AutoYieldCounter = instructionsPerFrame;
                Emit($"▶ Running on '{agentId}'");
                // The first slice runs right away in Run(), not on the next Update. A script that
                // is short enough can finish before Run returns.
                Step(new DynValue[0]);
            }
            catch (InterpreterException ex)
            {
                Fail(ex);
            }
        }

        public void Stop()
        {
            // This is read before anything is cleared, so only a run that was actually in progress
            // reports "Stopped". Finished and Failed runs keep their state.
            var wasActive = State == RunState.Running || State == RunState.WaitingForAction;
            // An action is still pending only while the agent is mid-action, for example walking.
            // Abandoning the script alone would leave the agent still carrying it out.
            if (pendingAction != null)
                CallTool("stop", new JObject()); // stop walking too
            pendingAction = null;
            pendingAsk = null;
            coroutine = null;
            script = null;
            CurrentAction = null;
            if (wasActive)
            {
                State = RunState.Stopped;
                Emit("■ Stopped");
            }
        }

        public bool IsActive => State == RunState.Running || State == RunState.WaitingForAction;

        // ---------------------------------------------------------------

        private Dictionary<string, McpTool> tools;
        /// <summary>
        /// Created on first use and then cached for the lifetime of the component.
        /// </summary>
        private Dictionary<string, McpTool> Tools =>
            tools ??= AgentTools.Create().ToDictionary(t => t.Name);

        private Script script;
        private DynValue coroutine;
        private Task<ToolResult> pendingAction;
        private Task<string> pendingAsk;   // the LLM's answer, for the running script

        /// <summary>The scene's LLM runner — ask() asks the configured provider.</summary>
        private LlmAgentRunner llm;
        /// <summary>
        /// The Unity null check re-runs the scene search after the runner has been destroyed.
        /// </summary>
        private LlmAgentRunner Llm => llm != null ? llm : (llm = FindAnyObjectByType<LlmAgentRunner>());

        private void Update()
        {
            if (coroutine == null) return;

            // A pending ask is checked before a pending action. A script can only wait on one of
            // them at a time, because each prelude helper yields right after it starts its call.
            if (pendingAsk != null)
            {
                if (!pendingAsk.IsCompleted) return;
                var asked = pendingAsk;
                pendingAsk = null;
                CurrentAction = null;
                State = RunState.Running;
                // A faulted ask resumes the script with (nil, message), the same nil-plus-error
                // shape ask() documents. The script keeps running rather than failing.
                if (asked.IsFaulted)
                {
                    var error = asked.Exception?.GetBaseException().Message ?? "failed";
                    Emit("ask failed: " + error, true);
                    Step(new[] { MoonSharp.Interpreter.DynValue.Nil, MoonSharp.Interpreter.DynValue.NewString(error) });
                    return;
                }
                // A null answer is passed to the script as an empty string, so ask() returns a
                // string on every path that succeeds.
                Step(new[] { MoonSharp.Interpreter.DynValue.NewString(asked.Result ?? "") });
                return;
            }

            if (pendingAction != null)
            {
                if (!pendingAction.IsCompleted) return;
                // The yield inside act() returns (success, message). This becomes the result of
                // move_to, interact and the other action helpers.
                var (success, message) = ReadActionResult(pendingAction);
                pendingAction = null;
                CurrentAction = null;
                State = RunState.Running;
                Step(new[] { MoonSharp.Interpreter.DynValue.NewBoolean(success), MoonSharp.Interpreter.DynValue.NewString(message) });
            }
            else
            {
                Step(new DynValue[0]);
            }
        }

        /// <summary>Resume the script until it finishes, errors, or parks on an action.</summary>
        private void Step(DynValue[] resumeArgs)
        {
            try
            {
                coroutine.Coroutine.Resume(resumeArgs);
            }
            catch (InterpreterException ex)
            {
                Fail(ex);
                return;
            }
            catch (Exception ex)
            {
                // Some runtime exception MoonSharp doesn't map to one of its own.
                Debug.LogException(ex);
                Fail($"Internal error ({ex.GetType().Name}): {ex.Message}. See the Unity Console for details.");
                return;
            }

            // Fail() nulls the coroutine, and so does Stop() if a host call stopped the run during
            // Resume. Reading coroutine.Coroutine past this point would then throw, so the check
            // must come before any of the state branches below.
            if (coroutine == null) return; // a call re-entered Stop() via Fail

            // A done() call takes precedence over the coroutine's own state. The prelude's done()
            // yields right after __done, so the coroutine is suspended, not dead, and would
            // otherwise be resumed forever.
            if (DoneReason != null)
            {
                coroutine = null;
                State = RunState.Finished;
                Emit("✔ Done: " + DoneReason);
            }
            else if (coroutine.Coroutine.State == CoroutineState.Dead)
            {
                coroutine = null;
                State = RunState.Finished;
                Emit("✔ Finished");
            }
            else if (pendingAction != null || pendingAsk != null)
            {
                State = RunState.WaitingForAction;
            }
        }

        private static (bool success, string message) ReadActionResult(Task<ToolResult> task)
        {
            if (task.IsFaulted)
                return (false, task.Exception?.GetBaseException().Message ?? "failed");

            var result = task.Result;
            if (result.IsError) return (false, result.FirstText);

            try
            {
                var json = JObject.Parse(result.FirstText);
                // A reply without a "success" field counts as success. A reply without a "message"
                // field gives an empty string.
                return ((bool?)json["success"] ?? true, (string)json["message"] ?? "");
            }
            catch (Exception)
            {
                // Text that is not JSON from a tool that did not error is still treated as
                // success, with the text as the message.
                return (true, result.FirstText);
            }
        }

        private void Fail(InterpreterException e) =>
            Fail(e.DecoratedMessage ?? e.Message);

        private void Fail(string message)
        {
            pendingAction = null;
            pendingAsk = null;
            coroutine = null;
            CurrentAction = null;
            State = RunState.Failed;
            Emit("✖ " + message, true);
        }

        private void Emit(string line, bool isError = false) => OnOutput?.Invoke(line, isError);
        public event Action<string, bool> OnOutput;

        /// <summary>Register the Lua API the prelude and scripts call.</summary>
        private void RegisterApi(Script s)
        {
            // Coroutines are not stackless: calling back into .NET (let alone
            // Unity) mid-call and then trying to *yield* throws
            // "attempt to yield across a CLR-call boundary". So the helpers do the
            // .NET work in C# and only ever yield from Lua itself ('Prelude').
            var t = s.Globals;
            t["__done"] = (Action<string>)(reason => DoneReason =
                string.IsNullOrWhiteSpace(reason) ? "done" : reason.Trim());
            // Guard turns .NET failures into Lua errors that the script's Resume raises, and Step
            // then reports them through Fail.
            t["__start"] = (Action<string, Table>)((name, args) => Guard("__start", () =>
            {
                CurrentAction = name;
                pendingAction = CallTool(name, ToJson(args));
            }));
            t["__ask"] = (Action<string>)(question => Guard("ask", () =>
            {
                if (Llm == null) throw new InvalidOperationException("no LLM runner in the scene");
                CurrentAction = "ask";
                pendingAsk = Llm.Ask(question);
            }));
            // say does not park the script. The tool's result is ignored and the script continues
            // in the same slice.
            t["say"] = (Action<string>)(text => Guard("say", () => CallTool("say", new JObject { ["text"] = text })));

            // Observation tools come back as tables (JSON → Lua), so a script
            // can branch on what it sees.
            t["observe"] = (Func<DynValue>)(() => Guard("observe", () => JsonResult(s, CallTool("observe", new JObject()))));
            t["status"] = (Func<DynValue>)(() => Guard("status", () => JsonResult(s, CallTool("get_status", new JObject()))));
            t["describe"] = (Func<string, DynValue>)(id => Guard("describe", () => JsonResult(s, CallTool("describe", new JObject { ["entity"] = id }))));

            t["nearest"] = (Func<string, DynValue>)(query => Guard("nearest",
                () =>
                {
                    // Find sorts by distance, so the first hit is the closest. A default tuple has
                    // a null entity when nothing matches.
                    var hit = Find(query).FirstOrDefault();
                    return hit.entity != null ? EntityTable(s, hit.entity, hit.distance)
                                              : MoonSharp.Interpreter.DynValue.Nil;
                }));
            t["entities"] = (Func<string, DynValue>)(query => Guard("entities", () =>
            {
                var list = new Table(s);
                foreach (var (e, d) in Find(query)) list.Append(EntityTable(s, e, d));
                return MoonSharp.Interpreter.DynValue.NewTable(list);
            }));
            // The interaction a thing offers — what 'interact <id>' activates.
            t["prompt"] = (Func<string, DynValue>)(id => Guard("prompt", () =>
            {
                if (!WorldEntity.TryGet(id, out var e)) return MoonSharp.Interpreter.DynValue.Nil;
                var furniture = e.GetComponentInChildren<Platform.Interaction.IInteractable>();
                return furniture == null ? MoonSharp.Interpreter.DynValue.Nil
                    : MoonSharp.Interpreter.DynValue.NewString(furniture.Prompt);
            }));

            // distance(id): from the agent to the nearest point of a thing.
            t["distance"] = (Func<string, DynValue>)(id => Guard("distance", () =>
                WorldEntity.TryGet(id, out var e) && Self != null
                    ? MoonSharp.Interpreter.DynValue.NewNumber(
                        Vector3.Distance(Self.transform.position, e.ClosestPoint(Self.transform.position)))
                    : MoonSharp.Interpreter.DynValue.Nil));
            // position(): where the agent stands, as {x, y, z}.
            t["position"] = (Func<DynValue>)(() => Guard("position", () =>
            {
                if (Self == null) return MoonSharp.Interpreter.DynValue.Nil;
                var p = Self.transform.position;
                return MoonSharp.Interpreter.DynValue.NewTable(new Table(s) { ["x"] = p.x, ["y"] = p.y, ["z"] = p.z });
            }));
            // Time.time is in seconds since the game started and stops advancing while time is
            // scaled to zero.
            t["time"] = (Func<double>)(() => Guard("time", () => (double)Time.time));
            t["in_game"] = (Func<bool>)(() =>
                Platform.Programs.ProgramHost.ActivePlayer == Platform.Programs.ProgramPlayer.Agent);

            // Any program's manifest, JSON'd back to Lua tables — so a script can
            // read the room's document (historiographies, parameters) and reason
            // over it instead of only invoking it.
            t["manifest"] = (Func<string, DynValue>)(id => Guard("manifest",
                () => JsonResult(s, CallTool("read_manifest", new JObject { ["program"] = id }))));

            // The report a game's script writes to its own manifest — the game's
            // result a manager script reads back.
            t["game_report"] = (Func<string, DynValue>)(id => Guard("game_report",
                () => JsonResult(s, CallTool("game_report", new JObject { ["program"] = id }))));

            // A program's autopilot script — read it (no second argument) or write it.
            t["play_script"] = (Func<string, DynValue, DynValue>)((id, code) =>
                Guard("play_script",
                    () => code == null || code.IsNil()
                        ? JsonResult(s, CallTool("read_play_script", new JObject { ["program"] = id }))
                        : JsonResult(s, CallTool("write_play_script", new JObject { ["program"] = id, ["lua"] = code.String }))));
        }

        /// <summary>
        /// Turn an unexpected .NET exception into a Lua runtime error (which Run()
        /// shows and stops cleanly) instead of an uncatchable crash that would tear
        /// down the whole Update loop mid-frame.
        /// </summary>
        private static T Guard<T>(string function, Func<T> body)
        {
            try { return body(); }
            catch (InterpreterException) { throw; }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                throw new ScriptRuntimeException($"{function}() failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static void Guard(string function, Action body) =>
            Guard<object>(function, () =>
            {
                body();
                return null;
            });

        // ---- world queries ------------------------------------------------

        /// <summary>This runner's agent in the world (its live seat), or null.</summary>
        private WorldEntity Self =>
            WorldEntity.TryGet(agentId, out var e) ? e : null;

        /// <summary>Entities nearest the agent, optionally filtered by tag or name.</summary>
        private IEnumerable<(WorldEntity entity, float distance)> Find(string query)
        {
            var self = Self;
            if (self == null) return Enumerable.Empty<(WorldEntity, float)>();
            var from = self.transform.position;
            // Matching is case-insensitive for display names only. Tags and ids are matched
            // against the lowercased query as stored, so a stored value containing uppercase
            // letters will never match.
            query = (query ?? "").ToLowerInvariant();

            // ToList forces the query now, so the distances reflect positions at call time rather
            // than at whenever the result is enumerated.
            return WorldEntity.All
                .Where(e => e != null && e != self &&
                            (query == "" || e.HasTag(query) || e.Id.StartsWith(query)
                                         || e.DisplayName.ToLowerInvariant().Contains(query)))
                .Select(e => (entity: e, distance: Vector3.Distance(from, e.ClosestPoint(from))))
                .OrderBy(x => x.distance)
                .ToList();
        }

        private static MoonSharp.Interpreter.DynValue EntityTable(Script s, WorldEntity e, float distance)
        {
            var o = new Table(s)
            {
                ["id"] = e.Id,
                ["name"] = e.DisplayName,
                ["distance"] = Math.Round(distance, 1),
            };
            var tags = new Table(s);
            foreach (var tag in e.Tags)
                tags.Append(MoonSharp.Interpreter.DynValue.NewString(tag));
            o["tags"] = tags;
            return MoonSharp.Interpreter.DynValue.NewTable(o);
        }

        private Task<ToolResult> CallTool(string name, JObject args)
        {
            if (!Tools.TryGetValue(name, out var tool))
                return Task.FromResult(ToolResult.Error($"Unknown action '{name}'."));

            // This overwrites any "agent" key that came from Lua, so a script cannot aim a tool at
            // another actor.
            args["agent"] = agentId;   // the actor is the runner's agent, never the script's
            // A handler that throws synchronously is reported as an error result. A faulted task
            // is instead handled by whoever reads it.
            try { return tool.Handler(args); }
            catch (Exception e) { return Task.FromResult(ToolResult.Error(e.Message)); }
        }
    }
}
