/*
 * Exposes agent control as a lazily built sequence of MCP tools, each pairing a name, description
 * and JSON argument schema with a handler that turns a JObject of arguments into a ToolResult.
 * Perception, status and game-program tools answer at once through Task.FromResult. Movement and
 * other physical actions go through RunAction, which hands the agent a completion callback and
 * returns a task that finishes only when that callback fires. Most handlers resolve their agent
 * through TryAgent, which falls back to the id "agent" and returns an error result when the id is
 * unknown or not AI-controllable. The only mutable state here is the per-agent event cursor used
 * by observe, which is cleared at subsystem registration so each play session starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Platform.World;
using UnityEngine;

namespace Platform.Agents.Mcp
{
    /// <summary>
    /// The platform's MCP tools: what an AI agent can do to its world.
    /// </summary>
    public static class AgentTools
    {
        /// <summary>
        /// Used as the fallback agent id by TryAgent; GetView also uses it as the argument key,
        /// which reads the same "agent" entry.
        /// </summary>
        const string DefaultAgent = "agent"; // id used when no agent is given
        /// <summary>
        /// Shared by move_to, interact and pick_up, which may include walking. Shorter actions pass
        /// their own values such as 15 or 40, and some pass none.
        /// </summary>
        const int ActionTimeout = 120;       // seconds

        /// <summary>Statics survive entering Play mode when domain reload is disabled;
        /// every session starts with fresh event cursors.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => eventCursor.Clear();

        /// <summary>
        /// An iterator, so the tools are built on each enumeration: every call to Create yields
        /// fresh McpTool instances in this fixed order. Each handler lambda works only from the
        /// argument object it is given.
        /// </summary>
        public static IEnumerable<McpTool> Create()
        {
            // ---- see ----------------------------------------------------------
            yield return new McpTool("list_agents",
                "List the AI-controllable characters, where they are and what they are doing.",
                McpTool.Schema(),
                _ => Task.FromResult(ListAgents()));

            // Calling observe advances this agent's event cursor, so a second call soon after
            // reports only newer events.
            yield return new McpTool("observe",
                "Perceive the world from an agent's point of view: its own state, entities it can see or that are close by (with distance, direction and what can be done with them), and world events since the last observe.",
                McpTool.Schema(AgentArg),
                a => Task.FromResult(Observe(a)));

            // Does not go through TryAgent. It only needs an entity with a camera underneath it,
            // so entities without AgentActions can be viewed as well.
            yield return new McpTool("get_view",
                "See through an agent's eyes: returns a JPEG of its current view. Use agent 'player' to see what the human sees.",
                McpTool.Schema(AgentArg,
                    ("width", "integer", "Image width in pixels (160-1280, default 640).", false)),
                a => Task.FromResult(GetView(a)));

            yield return new McpTool("describe",
                "Get details about one entity: description, tags, size, position and affordances.",
                McpTool.Schema(("entity", "string", "Entity id, e.g. 'lamp-1'.", true), AgentArg),
                a => Task.FromResult(Describe(a)));

            // ---- act (waits for the action to finish) ------------------------
            yield return new McpTool("move_to",
                "Walk to an entity (stops within reach of it) or to x/z world coordinates. Jumps over small obstacles; fails with a reason if blocked. Returns when the move finishes. A game entrance is walked INTO: the agent plays with its saved play program and the call returns when the session is over, with a one-line summary.",
                McpTool.Schema(AgentArg,
                    ("entity", "string", "Entity id to walk to.", false),
                    ("x", "number", "World X coordinate (use with z instead of entity).", false),
                    ("z", "number", "World Z coordinate.", false),
                    ("sprint", "boolean", "Run instead of walk.", false)),
                MoveTo, timeoutSeconds: ActionTimeout);

            yield return new McpTool("look_at",
                "Turn to face an entity or a world point.",
                McpTool.Schema(AgentArg,
                    ("entity", "string", "Entity id to look at.", false),
                    ("x", "number", "World X (with y and z instead of entity).", false),
                    ("y", "number", "World Y.", false),
                    ("z", "number", "World Z.", false)),
                LookAt, timeoutSeconds: 15);

            yield return new McpTool("interact",
                "Use an entity (e.g. switch a lamp). Walks into reach first if needed.",
                McpTool.Schema(AgentArg, ("entity", "string", "Entity id to use.", true)),
                a => RunWithEntity(a, (agent, e, done) => agent.Interact(e, done)),
                timeoutSeconds: ActionTimeout);

            yield return new McpTool("pick_up",
                "Pick up a loose object and carry it. Walks into reach first if needed. Hands must be empty.",
                McpTool.Schema(AgentArg, ("entity", "string", "Entity id to pick up.", true)),
                a => RunWithEntity(a, (agent, e, done) => agent.PickUp(e, done)),
                timeoutSeconds: ActionTimeout);

            yield return new McpTool("drop",
                "Put down the carried object.",
                McpTool.Schema(AgentArg),
                a => Run(a, (agent, done) => agent.Drop(done)));

            yield return new McpTool("throw",
                "Throw the carried object, optionally aimed at an entity.",
                McpTool.Schema(AgentArg, ("at", "string", "Entity id to aim at (optional).", false)),
                Throw, timeoutSeconds: 15);

            yield return new McpTool("jump",
                "Jump in place (or while moving) and wait to land.",
                McpTool.Schema(AgentArg),
                a => Run(a, (agent, done) => agent.Jump(done)));

            yield return new McpTool("say",
                "Say something out loud. It appears above the agent's head and is heard by everyone as a world event. Does not interrupt the current action.",
                McpTool.Schema(AgentArg, ("text", "string", "What to say.", true)),
                a => Task.FromResult(Say(a)));

            // A missing 'seconds' falls back to 1. The 40 s timeout is longer than the 30 s limit
            // stated in the description.
            yield return new McpTool("wait",
                "Do nothing for a while (max 30 s), e.g. to let something happen.",
                McpTool.Schema(AgentArg, ("seconds", "number", "How long to wait.", true)),
                a => Run(a, (agent, done) => agent.Wait((float?)a["seconds"] ?? 1f, done)),
                timeoutSeconds: 40);

            // Replies immediately with a text result rather than waiting through RunAction.
            yield return new McpTool("stop",
                "Cancel the agent's current action.",
                McpTool.Schema(AgentArg),
                a => Task.FromResult(Stop(a)));

            // The schema accepts an agent, but Done never reads it.
            yield return new McpTool("done",
                "Declare the current goal or script finished. The autopilot then rests instead of starting it again; a person (or the next Run) starts the next one. Do not call it for a standing goal such as exploring.",
                McpTool.Schema(AgentArg, ("reason", "string", "One line: what was accomplished.", false)),
                a => Task.FromResult(Done(a)));

            // ---- play game programs -------------------------------------------
            yield return new McpTool("read_manifest",
                "Read a game's manifest: objective, rules, scoring, timing facts, fairness levels, the inputs it streams, the actions it accepts, and tips. Everything needed to write a play program for it.",
                McpTool.Schema(("program", "string", "Program id, e.g. 'pixel-baseball-derby'.", true)),
                a => Task.FromResult(ReadManifest(a)));

            yield return new McpTool("read_play_script",
                "Read the agent's current Lua play program for a game (the script that runs automatically while the agent is inside that game).",
                McpTool.Schema(("program", "string", "Program id.", true)),
                a => Task.FromResult(ReadPlayScript(a)));

            yield return new McpTool("write_play_script",
                "Write (replace) the agent's Lua play program for a game. It runs automatically whenever the agent enters that game, and is reloaded live if the agent is playing it now. Use on(event, fn) handlers and the game.* actions from the manifest; never loop or sleep in a handler. remember(key, v)/recall(key) persist values between sessions.",
                McpTool.Schema(("program", "string", "Program id.", true),
                               ("lua", "string", "The complete Lua play program.", true)),
                a => Task.FromResult(WritePlayScript(a)));

            yield return new McpTool("game_observe",
                "While the agent is inside a game: the game's current state plus the play program's status and recent output.",
                McpTool.Schema(),
                _ => Task.FromResult(GameObserve()));

            yield return new McpTool("game_act",
                "While the agent is inside a game: perform one of the game's actions directly (e.g. start, quit). Note: you are too slow to time a swing from here; swings belong in the play program.",
                McpTool.Schema(("action", "string", "Action name from the manifest.", true),
                               ("args", "object", "Arguments for the action (e.g. {\"level\": 2}).", false)),
                a => Task.FromResult(GameAct(a)));

            yield return new McpTool("game_report",
                "The report of the agent's last finished session in a game: level, score, and every pitch's outcome and timing error. Use it to improve the play program.",
                McpTool.Schema(("program", "string", "Program id.", true)),
                a => Task.FromResult(GameReport(a)));

            yield return new McpTool("get_status",
                "What the agent is doing now and how its last action ended.",
                McpTool.Schema(AgentArg),
                a => Task.FromResult(Status(a)));
        }

        // ---- perception ----------------------------------------------------------

        static ToolResult ListAgents()
        {
            var list = new JArray();
            // Only entities tagged "agent" are listed, sorted by id so repeated calls return a
            // stable order.
            foreach (var entity in WorldEntity.All.Where(e => e.HasTag("agent")).OrderBy(e => e.Id))
            {
                // An agent-tagged entity without AgentActions is still listed, reported as not
                // controllable and with "human-controlled" as its action.
                var agent = entity.GetComponent<AgentActions>();
                list.Add(new JObject
                {
                    ["id"] = entity.Id,
                    ["name"] = entity.DisplayName,
                    ["controllable"] = agent != null,
                    ["position"] = Vec(entity.transform.position),
                    ["current_action"] = agent != null ? agent.CurrentAction : "human-controlled"
                });
            }
            return ToolResult.Json(list);
        }

        static ToolResult Observe(JObject args)
        {
            // Stops early with the error result from TryAgent when the id is unknown or the entity
            // is not AI-controllable.
            if (!TryAgent(args, out var agent, out var self, out var error)) return error;

            var senses = agent.GetComponent<AgentSenses>();
            var percepts = new JArray();
            // An agent without AgentSenses still gets its self state and events, just with an
            // empty perceived list.
            if (senses != null)
                foreach (var p in senses.Perceive(25))
                {
                    var item = new JObject
                    {
                        ["id"] = p.Entity.Id,
                        ["name"] = p.Entity.DisplayName,
                        ["distance_m"] = Round(p.Distance),
                        ["direction"] = AgentSenses.DescribeBearing(p.Bearing),
                        ["height_m"] = Round(p.HeightDelta)
                    };
                    var can = Affordances(p.Entity);
                    // The 'can' key is left out entirely when the entity offers nothing, which
                    // keeps each percept short.
                    if (can.Count > 0) item["can"] = can;
                    // Entities that are sensed but lie outside the field of view are still listed,
                    // with a note saying so.
                    if (!p.InView) item["note"] = "out of view, sensed nearby";
                    percepts.Add(item);
                }

            // Events since this agent's last observation (default: from the start of play).
            long cursor = eventCursor.TryGetValue(self.Id, out var c) ? c : 1L;
            // Each event becomes one line; an event at 12.34 s from actor A with text T is
            // rendered "[12.3s] A T".
            var events = new JArray(WorldEvents.Since(cursor, 20).Select(e =>
                $"[{e.Time:0.0}s] {e.Actor} {e.Text}"));
            // The cursor moves to the next sequence number now, so the following observe starts
            // after everything that existed at this call.
            eventCursor[self.Id] = WorldEvents.NextSeq;

            // What is currently focused by the agent's own gaze.
            var target = agent.Interactor.FocusedInteractable as Component
                      ?? (Component)agent.Interactor.FocusedGrabbable;
            // An interactable takes priority over a grabbable. The gazed component is mapped to
            // its owning WorldEntity so the reply can carry an entity id.
            var looking = target != null ? target.GetComponentInParent<WorldEntity>() : null;

            // The tutorial key holds the instruction only while the tutorial is active, and null
            // otherwise.
            var result = new JObject
            {
                ["time_s"] = Round(Time.time),
                ["self"] = SelfState(agent, self),
                ["looking_at"] = looking != null ? looking.Id : null,
                ["perceived"] = percepts,
                ["events_since_last_observe"] = events,
                ["tutorial"] = Programs.GameTutorial.IsActive ? Programs.GameTutorial.Instruction : null
            };
            return ToolResult.Json(result);
        }

        static ToolResult GetView(JObject args)
        {
            // Reads the "agent" key through the DefaultAgent constant and falls back to that same
            // id.
            string id = (string)args[DefaultAgent] ?? DefaultAgent;
            if (!WorldEntity.TryGet(id, out var entity))
                return ToolResult.Error($"No agent '{id}'.");

            // Passing true includes inactive children, so a disabled camera is still found.
            var cam = entity.GetComponentInChildren<Camera>(true);
            if (cam == null)
                return ToolResult.Error($"'{id}' has no eyes (camera).");

            // Width is clamped to 160-1280, and height then follows a 16:9 ratio. For example, 640
            // gives 360, and an over-large 2000 is clamped to 1280, which gives 720.
            int width = Mathf.Clamp((int?)args["width"] ?? 640, 160, 1280);
            int height = Mathf.RoundToInt(width * 9f / 16f);
            byte[] jpg = ViewCapture.CaptureJpg(cam, width, height, 80);

            // The reply holds the image plus a one-line caption with the rounded position and
            // compass heading.
            return new ToolResult()
                .AddImage(jpg, "image/jpeg")
                .AddText($"View from {entity.DisplayName} at {Vec(entity.transform.position).ToString(Formatting.None)}, facing {Compass(entity.transform.eulerAngles.y)}.");
        }

        static ToolResult Describe(JObject args)
        {
            string id = (string)args["entity"];
            if (!WorldEntity.TryGet(id, out var entity))
                return ToolResult.Error($"No entity '{id}'. Use observe to see valid ids.");

            // Size comes from the entity's bounds and is rounded per axis, the same way positions
            // are.
            var bounds = entity.GetBounds();
            var result = new JObject
            {
                ["id"] = entity.Id,
                ["name"] = entity.DisplayName,
                ["description"] = entity.Description,
                ["tags"] = new JArray(entity.Tags),
                ["position"] = Vec(entity.transform.position),
                ["size_m"] = Vec(bounds.size),
                ["can"] = Affordances(entity)
            };

            // Programs bound to this entity: a portal says what it leads to.
            var portal = entity.GetComponentInChildren<Programs.ProgramPortal>(true)
                         ?? entity.GetComponentInParent<Programs.ProgramPortal>();
            // A portal may sit under the entity, including inactive children, or above it. A
            // portal whose program has no manifest adds nothing.
            if (portal != null)
            {
                var manifest = Programs.ProgramRegistry.ManifestOf(portal.ProgramId);
                if (manifest != null)
                {
                    // Describing a portal counts as reading its manifest for the tutorial, the
                    // same notification that read_manifest sends.
                    Programs.GameTutorial.OnManifestRead(portal.ProgramId);
                    result["program"] = manifest.ToJson();
                    result["how_to_play"] =
                        "Walk into the entrance (move_to its entrance entity). Your play program for this program id then runs automatically: write it with write_play_script first (see the manifest's inputs and actions).";
                }
            }

            // The distance is optional: if the given or default agent cannot be resolved, the
            // description is still returned without this field. It is measured to the entity's
            // closest point, not to its centre.
            if (TryAgent(args, out var agent, out _, out _))
                result["distance_from_agent_m"] =
                    Round(Vector3.Distance(agent.transform.position,
                                           entity.ClosestPoint(agent.transform.position)));

            return ToolResult.Json(result);
        }

        // ---- status ---------------------------------------------------------------

        static ToolResult Status(JObject args)
        {
            // Returns the same self-state block that every action reply embeds.
            if (!TryAgent(args, out var agent, out var self, out var error)) return error;
            return ToolResult.Json(SelfState(agent, self));
        }

        // ---- actions (wait for completion) -----------------------------------------

        static Task<ToolResult> MoveTo(JObject args)
        {
            if (!TryAgent(args, out var agent, out _, out var error))
                return Task.FromResult(error);

            // Walks unless 'sprint' is given as true.
            bool sprint = (bool?)args["sprint"] ?? false;

            // An entity target takes precedence, so x and z are ignored whenever 'entity' is
            // present.
            if (args["entity"] != null)
            {
                if (!TryEntity(args, "entity", out var target, out error))
                    return Task.FromResult<ToolResult>(error);
                return RunAction(agent, done => agent.MoveTo(target, sprint, done));
            }

            // Coordinates need both x and z. Either one alone is rejected before any movement
            // starts.
            if (args["x"] == null || args["z"] == null)
                return Task.FromResult<ToolResult>(ToolResult.Error("Give either 'entity' or both 'x' and 'z'."));

            // The target keeps the agent's current height, so only the horizontal position comes
            // from the caller.
            var point = new Vector3((float)args["x"], agent.transform.position.y, (float)args["z"]);
            return RunAction(agent, done => agent.MoveTo(point, sprint, done));
        }

        static Task<ToolResult> LookAt(JObject args)
        {
            if (!TryAgent(args, out var agent, out _, out var error))
                return Task.FromResult(error);

            Vector3 point;
            if (args["entity"] != null)
            {
                if (!TryEntity(args, "entity", out var target, out error))
                    return Task.FromResult<ToolResult>(error);
                // Entities are looked at through the centre of their bounds, not their pivot.
                point = target.GetBounds().center;
            }
            else if (args["x"] != null && args["z"] != null)
            {
                // When y is omitted the head's own height is used, giving a level gaze toward the
                // x/z point.
                point = new Vector3((float)args["x"],
                                    (float?)args["y"] ?? agent.Motor.Head.position.y,
                                    (float)args["z"]);
            }
            else
                return Task.FromResult<ToolResult>(ToolResult.Error("Give either 'entity' or x, y, z."));

            return RunAction(agent, done => agent.LookAt(point, done));
        }

        /// <summary>
        /// Signature shared by interact and pick_up: the agent, the resolved target and the
        /// completion callback the action must invoke.
        /// </summary>
        delegate void EntityAction(AgentActions agent, WorldEntity entity, Action<AgentActions.Result> done);

        /// <summary>
        /// Both the agent and the required entity are resolved before anything starts, so an
        /// unknown id returns an error before any action begins.
        /// </summary>
        static Task<ToolResult> RunWithEntity(JObject args, EntityAction start)
        {
            if (!TryAgent(args, out var agent, out _, out var error))
                return Task.FromResult(error);
            if (!TryEntity(args, "entity", out var target, out error))
                return Task.FromResult<ToolResult>(error);

            return RunAction(agent, done => start(agent, target, done));
        }

        static Task<ToolResult> Throw(JObject args)
        {
            if (!TryAgent(args, out var agent, out _, out var error))
                return Task.FromResult(error);

            WorldEntity target = null;
            // 'at' is optional. When it is absent the target stays null and the throw is unaimed.
            // When it is present but unknown, the call returns an error instead of throwing
            // without aim.
            if (args.Value<string>("at") != null && !TryEntity(args, "at", out target, out error))
                return Task.FromResult<ToolResult>(error);

            return RunAction(agent, done => agent.Throw(target, done));
        }

        static ToolResult Say(JObject args)
        {
            if (!TryAgent(args, out var agent, out var self, out var error)) return error;
            // The text is trimmed first, so whitespace-only text counts as missing and is
            // rejected.
            string text = ((string)args["text"])?.Trim();
            if (string.IsNullOrEmpty(text))
                return ToolResult.Error("'text' is required.");
            agent.Say(text);
            return ToolResult.Text($"{self.DisplayName} said: \"{text}\"");
        }

        static ToolResult Stop(JObject args)
        {
            if (!TryAgent(args, out var agent, out _, out var error)) return error;
            // Busy state is read before Stop, because afterwards the agent is idle in both cases
            // and the reply could no longer tell them apart.
            bool was = agent.IsBusy;
            agent.Stop("stopped on request");
            return ToolResult.Text(was ? "Stopped." : "Agent was idle.");
        }

        /// <summary>The current goal is met: the autopilot rests.</summary>
        static ToolResult Done(JObject args)
        {
            // Looks up whichever AgentAutopilot is in the scene rather than one tied to the agent.
            // Without an autopilot the call still succeeds, with a note.
            var autopilot = UnityEngine.Object.FindAnyObjectByType<AgentAutopilot>();
            if (autopilot == null) return ToolResult.Text("Noted (no autopilot in this world).");
            // An omitted reason reaches the autopilot as null.
            autopilot.Finish((string)args["reason"]);
            return ToolResult.Text("Noted. The autopilot rests until someone runs the next script or goal.");
        }

        /// <summary>Starts a discrete action and replies when it finishes.</summary>
        static Task<ToolResult> Run(JObject args, Action<AgentActions, Action<AgentActions.Result>> start)
        {
            // Thin wrapper for actions that need only the agent, such as drop, jump and wait.
            if (!TryAgent(args, out var agent, out _, out var error))
                return Task.FromResult(error);
            return RunAction(agent, done => start(agent, done));
        }

        static Task<ToolResult> RunAction(AgentActions agent,
                                          Action<Action<AgentActions.Result>> start)
        {
            // The task stays pending until the agent invokes the callback. TrySetResult turns any
            // later invocation into a no-op instead of an exception.
            var tcs = new TaskCompletionSource<ToolResult>();
            var self = agent.GetComponent<WorldEntity>();
            // Self state is captured inside the callback, so the reply shows the agent's state
            // after the action rather than before it.
            start(result => tcs.TrySetResult(ToolResult.Json(new JObject
            {
                ["success"] = result.Success,
                ["message"] = result.Message,
                ["self"] = SelfState(agent, self)
            })));
            return tcs.Task;
        }

        // ---- game programs -------------------------------------------------------

        static ToolResult ReadManifest(JObject args)
        {
            string id = (string)args["program"];
            var manifest = Programs.ProgramRegistry.ManifestOf(id);
            // For an unknown id, the error lists every registered program id so the caller can
            // pick a valid one.
            if (manifest == null)
                return ToolResult.Error(
                    $"No playable program '{id}'. Known programs: {string.Join(", ", Programs.ProgramRegistry.Ids)}");
            // The read is reported to the tutorial before the manifest is returned.
            Programs.GameTutorial.OnManifestRead(id);
            return ToolResult.Json(manifest.ToJson());
        }

        static ToolResult ReadPlayScript(JObject args)
        {
            string id = (string)args["program"];
            if (Programs.ProgramRegistry.ManifestOf(id) == null)
                return ToolResult.Error($"No playable program '{id}'.");

            string source = Scripting.PlayScriptRunner.LoadScript(id);
            // A null source means nothing is saved yet. The reply then shows the tutorial
            // instruction if the tutorial is active, and otherwise points to read_manifest and
            // write_play_script.
            return ToolResult.Text(source ??
                $"No play program for '{id}' yet. {(Programs.GameTutorial.IsActive ? Programs.GameTutorial.Instruction : "Read its manifest, then write one with write_play_script.")}");
        }

        static ToolResult WritePlayScript(JObject args)
        {
            string id = (string)args["program"];
            string lua = (string)args["lua"];
            // The program id is checked before the Lua, so an unknown id is reported even when the
            // script is also empty.
            if (Programs.ProgramRegistry.ManifestOf(id) == null)
                return ToolResult.Error($"No playable program '{id}'.");
            if (string.IsNullOrWhiteSpace(lua))
                return ToolResult.Error("'lua' is empty.");

            // The script is saved before the running-game check, so it is stored whether or not a
            // game is in progress.
            Scripting.PlayScriptRunner.SaveScript(id, lua);
            Programs.GameTutorial.OnProgramWritten(id);
            var runner = Scripting.PlayScriptRunner.Instance;
            // Only a runner that is active on this same program is restarted. A runner playing
            // another program keeps its current script.
            if (runner != null && runner.IsActive && runner.ActiveProgramId == id)
            {
                runner.Restart();
                // The count is the number of newline-separated pieces, so "a\nb\n" reports 3
                // lines.
                return ToolResult.Text($"Saved ({lua.Split('\n').Length} lines) and reloaded in the running game.");
            }
            return ToolResult.Text($"Saved ({lua.Split('\n').Length} lines). It runs when the agent enters '{id}'.");
        }

        static ToolResult GameObserve()
        {
            var game = Programs.ProgramHost.ActiveGame;
            // Outside a game the error also carries the tutorial instruction when the tutorial is
            // active.
            if (game == null)
                return ToolResult.Error("The agent is not inside a game." +
                    (Programs.GameTutorial.IsActive ? " " + Programs.GameTutorial.Instruction : ""));

            var runner = Scripting.PlayScriptRunner.Instance;
            // The handler error count comes from the runner, so the caller can see whether its Lua
            // handlers are failing.
            return ToolResult.Json(new JObject
            {
                ["game"] = game.Observe(),
                ["play_program"] = runner != null && runner.IsActive
                    ? $"running for {runner.ActiveProgramId}, {runner.HandlerErrors} handler errors"
                    : "not running"
            });
        }

        static ToolResult GameAct(JObject args)
        {
            var game = Programs.ProgramHost.ActiveGame;
            if (game == null)
                return ToolResult.Error("The agent is not inside a game.");

            // Act returns null on success and an error message otherwise. An 'args' value that is
            // not a JSON object is passed as null.
            string error = game.Act((string)args["action"], args["args"] as JObject);
            return error != null ? ToolResult.Error(error) : ToolResult.Text("ok");
        }

        static ToolResult GameReport(JObject args)
        {
            string id = (string)args["program"];
            // The live game's report first, then the last ended session of that program.
            JObject report = (Programs.ProgramHost.ActiveGame is Programs.IProgram p
                              && p.Id == id
                              && Programs.ProgramHost.ActiveGame.LastReport != null)
                ? Programs.ProgramHost.ActiveGame.LastReport
                : Programs.ProgramHost.LastReportOf(id);
            // When neither the live game nor an ended session has a report, the reply is an error
            // rather than an empty object.
            return report != null ? ToolResult.Json(report)
                                  : ToolResult.Error($"No finished session for '{id}' yet.");
        }

        // ---- helpers ---------------------------------------------------------------

        static bool TryAgent(JObject args, out AgentActions agent, out WorldEntity entity, out ToolResult error)
        {
            // A missing 'agent' argument falls back to the default id.
            string id = (string)args["agent"] ?? DefaultAgent;
            agent = null;
            if (!WorldEntity.TryGet(id, out entity))
            {
                // The error lists the ids of all agent-tagged entities so the caller can retry
                // with a valid one.
                string known = string.Join(", ",
                    WorldEntity.All.Where(e => e.HasTag("agent")).Select(e => e.Id));
                error = ToolResult.Error($"No agent '{id}'. Agents: {known}");
                return false;
            }
            agent = entity.GetComponent<AgentActions>();
            // An entity that exists but has no AgentActions is rejected with its own message,
            // distinct from the unknown-id case.
            if (agent == null)
            {
                error = ToolResult.Error($"'{id}' is not AI-controllable (it may be the human player).");
                return false;
            }
            error = null;
            return true;
        }

        static bool TryEntity(JObject args, string key, out WorldEntity entity, out ToolResult error)
        {
            // Shared by the 'entity' and 'at' arguments; the key chooses which argument is read.
            string id = (string)args[key];
            if (WorldEntity.TryGet(id, out entity))
            {
                error = null;
                return true;
            }
            error = ToolResult.Error($"No entity '{id}'. Use observe to see valid ids.");
            return false;
        }

        static JObject SelfState(AgentActions agent, WorldEntity self)
        {
            // For 'carrying', the id of the held object's owning entity is preferred, with the
            // GameObject name used when it has none.
            var carried = agent.Interactor.Carried;
            var state = new JObject
            {
                ["id"] = self.Id,
                ["position"] = Vec(agent.transform.position),
                ["facing"] = Compass(agent.transform.eulerAngles.y),
                ["grounded"] = agent.Motor.IsGrounded,
                ["carrying"] = carried != null
                    ? (carried.GetComponentInParent<WorldEntity>()?.Id ?? carried.name)
                    : null,
                ["current_action"] = agent.CurrentAction
            };
            // 'last_action' is added only once an action has finished, joining its name, outcome
            // and message into one string.
            if (agent.LastResult != null)
                state["last_action"] = $"{agent.LastAction}: {(agent.LastResult.Value.Success ? "succeeded" : "failed")} ({agent.LastResult.Value.Message})";
            return state;
        }

        /// <summary>What a player can do with an entity, phrased for an agent.</summary>
        static JArray Affordances(WorldEntity entity)
        {
            // Entries follow a fixed order: interact, pick_up or a too-heavy note, climb, then
            // enter. The first two come from components found on the entity or its children, the
            // last two from tags.
            var list = new JArray();
            var interactable = entity.GetComponentInChildren<Interaction.IInteractable>();
            if (interactable != null) list.Add($"interact ({interactable.Prompt})");

            var grabbable = entity.GetComponentInChildren<Interaction.Grabbable>();
            // A grabbable that cannot be carried is still listed, so the agent learns it can be
            // pushed.
            if (grabbable != null)
                list.Add(grabbable.CanBeCarried ? "pick_up" : "too heavy to lift (can be pushed)");

            if (entity.HasTag("climbable")) list.Add("climb");
            if (entity.HasTag("entrance")) list.Add("enter (move_to it to walk inside)");
            return list;
        }

        /// <summary>Per agent id: the next world event sequence number to report.</summary>
        static readonly Dictionary<string, long> eventCursor = new Dictionary<string, long>();

        static string Compass(float yaw)
        {
            string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Normalises any yaw into 0-360, so -30 becomes 330. 330/45 rounds to 7, giving NW,
            // while 350/45 rounds to 8 and the modulo wraps it back to N.
            yaw = ((yaw % 360f) + 360f) % 360f;
            return $"{names[Mathf.RoundToInt(yaw / 45f) % 8]} ({yaw:0}°)";
        }

        /// <summary>
        /// A vector becomes a three-element array rounded to 0.1; (1.234, 0, -5.06) gives [1.2,
        /// 0.0, -5.1].
        /// </summary>
        static JArray Vec(Vector3 v) => new JArray(Round(v.x), Round(v.y), Round(v.z));
        /// <summary>
        /// Widens to double and rounds to one decimal place.
        /// </summary>
        static double Round(float f) => Math.Round(f, 1);

        /// <summary>
        /// Shared by most schemas. It uses the same four-part shape as the inline parameter tuples
        /// and is marked false like the other optional parameters.
        /// </summary>
        static readonly (string, string, string, bool) AgentArg =
            ("agent", "string", "Id of the agent to control. Defaults to 'agent'.", false);
    }
}
