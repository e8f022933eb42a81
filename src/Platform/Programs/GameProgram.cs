/*
 * Adapts one game to a program interface and publishes a plain-text contract describing it.
 * GameManifest, GameLevel and GameSignal hold that contract as text and turn it into JSON.
 * ProgramRegistry builds programs from an id. PixelBaseballDerbyProgram wraps a game controller:
 * Start launches it and subscribes to its events, and Stop unsubscribes and destroys it. Between
 * those two calls, OnGameEvent turns each controller event into a running report and passes the
 * event on through Emitted, Act maps action names onto controller calls, and Observe returns a
 * snapshot of the game's state.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Platform.Programs
{
    /// <summary>A timestamped event from a running game.</summary>
    public readonly struct GameEvent
    {
        public readonly string Name;         // e.g. "pitch_release"
        public readonly JObject Data;        // the agent-visible payload
        public readonly float Time;          // game time of the event

        /// <summary>
        /// Stores the arguments as given with no checks; Data keeps a reference to the caller's
        /// JObject, so later changes to that object show through.
        /// </summary>
        public GameEvent(string name, JObject data, float time)
        {
            Name = name;
            Data = data;
            Time = time;
        }
    }

    /// <summary>
    /// The text contract every player sees: what the game is, how it is scored, an exact list
    /// of what it streams to a program and what it accepts back, the timing facts a program
    /// needs, and what each fairness level reveals.
    /// </summary>
    public sealed class GameManifest
    {
        public string Id;
        public string Name;
        public string Objective;

        /// <summary>How to play, in full: setup, turn order, what each action costs, ending.</summary>
        public string[] Rules = Array.Empty<string>();

        /// <summary>Scoring, in one paragraph.</summary>
        public string Scoring;

        /// <summary>Physical facts a program needs that are not events.</summary>
        public string[] TimingFacts = Array.Empty<string>();

        /// <summary>The fairness levels and exactly what each reveals.</summary>
        public List<GameLevel> Levels = new List<GameLevel>();

        /// <summary>Events the game streams to a program.</summary>
        public List<GameSignal> Inputs = new List<GameSignal>();

        /// <summary>Actions the game accepts from a program.</summary>
        public List<GameSignal> Actions = new List<GameSignal>();

        /// <summary>Ways to do well that the rules and timing imply.</summary>
        public string[] Tips = Array.Empty<string>();

        /// <summary>
        /// Builds a fresh JObject with snake_case keys on each call. Levels are written inline
        /// here, while Inputs and Actions use GameSignal.ToJson, so each signal is written with the
        /// same four keys.
        /// </summary>
        public JObject ToJson()
        {
            JObject json = new JObject
            {
                ["id"] = Id,
                ["name"] = Name,
                ["objective"] = Objective,
                ["rules"] = new JArray(Rules),
                ["scoring"] = Scoring,
                ["timing_facts"] = new JArray(TimingFacts),
                ["levels"] = new JArray(Levels.ConvertAll(l => (JObject)new JObject
                {
                    // Each level becomes three keys, and Reveals is copied verbatim as free text.
                    ["level"] = l.Level, ["name"] = l.Name, ["reveals"] = l.Reveals
                })),
                ["inputs"] = new JArray(Inputs.ConvertAll(s => s.ToJson())),
                ["actions"] = new JArray(Actions.ConvertAll(s => s.ToJson())),
                ["tips"] = new JArray(Tips)
            };
            return json;
        }
    }

    /// <summary>
    /// One fairness level. Level is the number a program passes to the derby's start action, and
    /// Act accepts only 1 to 3.
    /// </summary>
    public sealed class GameLevel
    {
        public int Level;
        public string Name;
        public string Reveals; // what a program is told at this level
    }

    /// <summary>
    /// Describes one streamed event or one accepted action entirely as prose. Fields is a single
    /// free-text string rather than a structured list, so it is written to JSON unchanged.
    /// </summary>
    public sealed class GameSignal
    {
        public string Name;
        public string Description;
        public string Fields;
        public string When;

        /// <summary>
        /// Writes the four strings under lower-case keys, in the same shape for both inputs and
        /// actions.
        /// </summary>
        public JObject ToJson() => new JObject
        {
            ["name"] = Name,
            ["description"] = Description,
            ["fields"] = Fields,
            ["when"] = When
        };
    }

    /// <summary>
    /// What a program is handed when a player enters it.
    /// </summary>
    public sealed class ProgramContext
    {
        /// <summary>
        /// The derby reads input devices only when this is ProgramPlayer.Human; for any other
        /// player, swings come only from Act.
        /// </summary>
        public ProgramPlayer Player;
        public Vector3 Origin;          // standing spot of the program's play area
        public Camera Camera;           // the camera the game draws with
        public Action<string> RecordEvent; // a line for the shared event log
        public Action RequestExit;      // leave the arcade
    }

    /// <summary>
    /// The games an arcade can run, created by id.
    /// </summary>
    public static class ProgramRegistry
    {
        /// <summary>
        /// Maps each id to a constructor lambda, so every Create call builds a new instance and
        /// nothing is cached or shared between callers.
        /// </summary>
        private static readonly Dictionary<string, Func<IProgram>> factories = new Dictionary<string, Func<IProgram>>
        {
            [PixelBaseballDerbyProgram.ProgramId] = () => new PixelBaseballDerbyProgram(),
            ["street-hockey"] = () => new StreetHockeyProgram()
        };

        public static IProgram Create(string id)
        {
            // A null id is replaced by "" because Dictionary.TryGetValue throws on a null key. An
            // unknown id returns null instead of throwing.
            return factories.TryGetValue(id ?? "", out Func<IProgram> factory) ? factory() : null;
        }

        /// <summary>
        /// Lists the registry's keys, which are the only ids for which Create returns a program.
        /// </summary>
        public static IEnumerable<string> Ids => factories.Keys;

        /// <summary>The program's text contract; null if unknown.</summary>
        public static GameManifest ManifestOf(string id)
        {
            // Creates a throwaway instance only to read its Manifest. For the derby this just runs
            // its constructor, and nothing is launched until Start. An unknown id and a program
            // without IAgentPlayable both give null.
            IAgentPlayable program = Create(id) as IAgentPlayable;
            return program?.Manifest;
        }
    }

    /// <summary>
    /// Pixel Baseball Derby: a home-run derby. The game streams windup, release, ball, result
    /// and session events to a program and accepts start, swing, take and quit.
    /// </summary>
    public sealed class PixelBaseballDerbyProgram : IProgram, IAgentPlayable
    {
        /// <summary>
        /// Used both as the registry key and as the "program" value in every report.
        /// </summary>
        public const string ProgramId = "pixel-baseball-derby";

        /// <summary>
        /// Per-pitch summaries for the current derby. The list is cleared on session_start and
        /// written into every report that follows.
        /// </summary>
        private readonly List<JObject> pitches = new List<JObject>();
        /// <summary>
        /// Null before Start and after Stop; Act and Observe check for this before touching the
        /// controller.
        /// </summary>
        private PixelBaseballDerby.Core.GameController game;
        private ProgramContext context;
        /// <summary>
        /// Defaults to 2 and changes only on a valid start action, so it carries over between
        /// derbies and a later start with no level reuses it.
        /// </summary>
        private int level = 2;

        public string Id => ProgramId;
        public string DisplayName => "Pixel Baseball Derby";

        /// <summary>
        /// Raised for every controller event, including names OnGameEvent does not handle, after
        /// that method's own bookkeeping.
        /// </summary>
        public event Action<GameEvent> Emitted;

        /// <summary>
        /// Null until the first result. Stop does not clear it, so the last report can still be
        /// read after the game is gone.
        /// </summary>
        public JObject LastReport { get; private set; }

        /// <summary>
        /// Switches the camera to the 2D renderer before launching the game so the game draws with
        /// that renderer. It then sets input mode and level and subscribes last.
        /// </summary>
        public void Start(ProgramContext ctx)
        {
            context = ctx;
            Camera camera = ctx.Camera;
            UniversalAdditionalCameraData urpData = camera.GetComponent<UniversalAdditionalCameraData>();
            // SetRenderer is a method of URP's UniversalAdditionalCameraData, so the component is
            // added to the camera when it is absent.
            if (urpData == null)
            {
                urpData = camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
            }
            urpData.SetRenderer(Renderer2DIndex);
            game = PixelBaseballDerby.Core.GameBootstrap.Launch(ctx.Origin, camera);
            // Only a human player's swings come from the input devices.
            game.SwingInput.ReadDevices = ctx.Player == ProgramPlayer.Human;
            // Passes the remembered level on, so a relaunched game starts at the level chosen for
            // the last derby.
            game.FairnessLevel = level;
            game.Emitted += OnGameEvent;
        }

        private const int Renderer2DIndex = 1; // the 2D renderer in the pipeline asset's renderer list

        /// <summary>
        /// Calling Stop before Start or calling it twice only leaves game null. Unsubscribing first
        /// matters because Unity's Destroy takes effect at the end of the frame, and events raised
        /// before then would otherwise still reach OnGameEvent.
        /// </summary>
        public void Stop()
        {
            if (game != null)
            {
                game.Emitted -= OnGameEvent;
                UnityEngine.Object.Destroy(game.gameObject);
            }
            game = null;
        }

        /// <summary>
        /// Handles three event names. Every other name is simply forwarded.
        /// </summary>
        private void OnGameEvent(string name, JObject data, float time)
        {
            switch (name)
            {
                case "session_start":
                    pitches.Clear();
                    break;
                case "result":
                    // Copies five fields of the result into the pitch log; the other result fields
                    // are dropped from the report.
                    pitches.Add(new JObject
                    {
                        ["outcome"] = data["outcome"],
                        ["pitch_speed_mph"] = data["pitch_speed_mph"],
                        ["timing_error_ms"] = data["timing_error_ms"],
                        ["miss_reason"] = data["miss_reason"],
                        ["distance_ft"] = data["distance_ft"]
                    });
                    // A running report marked finished = false. Here the level comes from this
                    // program's field and longest_ft from the controller, not from the event data.
                    LastReport = new JObject
                    {
                        ["program"] = ProgramId,
                        ["finished"] = false,
                        ["level"] = level,
                        ["home_runs"] = data["home_runs"],
                        ["outs"] = data["outs"],
                        ["longest_ft"] = Mathf.Round(game.LongestHomeRunFeet),
                        ["pitches"] = new JArray(pitches)
                    };
                    break;
                case "session_over":
                    // The final report. Here level and longest_ft come from the event itself,
                    // which also adds best_score and new_record.
                    LastReport = new JObject
                    {
                        ["program"] = ProgramId,
                        ["finished"] = true,
                        ["level"] = data["level"],
                        ["home_runs"] = data["home_runs"],
                        ["outs"] = data["outs"],
                        ["longest_ft"] = data["longest_ft"],
                        ["best_score"] = data["best_score"],
                        ["new_record"] = data["new_record"],
                        ["pitches"] = new JArray(pitches)
                    };
                    // These explicit casts expect session_over to carry home_runs, level,
                    // longest_ft and new_record. For example, 1 gives "hit 1 home run", and 3 at
                    // level 2 gives "hit 3 home runs in Pixel Baseball Derby (level 2)".
                    int homeRuns = (int)data["home_runs"];
                    string line = string.Format("hit {0} home run{1} in Pixel Baseball Derby (level {2})",
                        homeRuns, homeRuns == 1 ? "" : "s", (int)data["level"]);
                    // The distance is added only when positive, and the int cast truncates, so
                    // 412.7 ft reads "longest 412 ft".
                    if ((float)data["longest_ft"] > 0)
                    {
                        line += string.Format(", longest {0} ft", (int)(float)data["longest_ft"]);
                    }
                    if ((bool)data["new_record"])
                    {
                        line += ", a new best";
                    }
                    // Writes one line to the shared event log per finished derby.
                    context.RecordEvent(line);
                    break;
            }
            // Forwarding comes after the bookkeeping, so a listener reacting to result or
            // session_over already sees the updated LastReport.
            Emitted?.Invoke(new GameEvent(name, data, time));
        }

        /// <summary>
        /// Returns null when the action is accepted and a readable reason when it is not; an
        /// unknown name also returns a reason instead of throwing.
        /// </summary>
        public string Act(string action, JObject args)
        {
            if (game == null) return "the game is not running";
            // A null args object becomes empty, so every lookup below yields null and falls back
            // to its default.
            args = args ?? new JObject();
            switch (action)
            {
                case "start":
                    // A derby can start only from the title screen or after game over.
                    if (game.State != PixelBaseballDerby.Core.GameState.Title
                        && game.State != PixelBaseballDerby.Core.GameState.GameOver)
                        return "a derby is already in progress";
                    // If level is omitted, the previous level is used: start {} after a level 1
                    // derby plays level 1 again.
                    int chosen = (int?)args["level"] ?? level;
                    // A rejected level leaves both the field and the controller unchanged.
                    if (chosen < 1 || chosen > 3) return "level must be 1, 2 or 3";
                    level = chosen;
                    game.FairnessLevel = level;
                    // The start is delivered as a tap through the swing input rather than by
                    // calling the controller directly.
                    game.SwingInput.SubmitTap();
                    return null;
                case "swing":
                    // Swings are accepted only while the controller is in the Pitch state.
                    if (game.State != PixelBaseballDerby.Core.GameState.Pitch)
                        return "no pitch in flight (swing only between pitch_release and the result)";
                    // Without 'at', the swing is set for the current game time, which means
                    // swinging now.
                    float at = (float?)args["at"] ?? Time.time;
                    // The angle is limited to the manifest's range: 20 becomes 12, and a missing
                    // angle is 0.
                    float angle = Mathf.Clamp((float?)args["angle"] ?? 0f, -12f, 12f);
                    // Power is limited to 0..1: 1.5 becomes 1, and a missing value is 0.9.
                    float power = Mathf.Clamp01((float?)args["power"] ?? 0.9f);
                    // ScheduleSwing returns false when a swing is already pending or under way,
                    // which limits each pitch to one swing.
                    if (!game.SwingInput.ScheduleSwing(at, angle, power))
                        return "a swing is already scheduled or in progress";
                    return null;
                // Take changes nothing in the game; it only checks that a pitch is in flight.
                case "take":
                    if (game.State != PixelBaseballDerby.Core.GameState.Pitch)
                        return "no pitch in flight";
                    return null;
                case "quit":
                    // Quit asks the host to leave, and does nothing if no callback was given; it
                    // does not call Stop itself.
                    context.RequestExit?.Invoke();
                    return null;
            }
            return "unknown action '" + action + "' (start, swing, take, quit)";
        }

        /// <summary>
        /// A polling snapshot built on each call; when the game is not running, it reports only its
        /// state.
        /// </summary>
        public JObject Observe()
        {
            if (game == null) return new JObject { ["state"] = "not running" };
            JObject view = new JObject
            {
                ["state"] = game.State.ToString().ToLowerInvariant(),
                ["level"] = game.FairnessLevel,
                ["home_runs"] = game.HomeRuns,
                ["outs"] = game.Outs,
                ["outs_per_game"] = game.OutsPerGame,
                ["longest_ft"] = Mathf.Round(game.LongestHomeRunFeet),
                ["best_score"] = game.BestScore,
                ["time"] = Math.Round(Time.time, 3)
            };
            if (game.State == PixelBaseballDerby.Core.GameState.Pitch)
            {
                // Counts from the controller's release time, only while a pitch is in flight.
                view["time_since_release_s"] = Math.Round(Time.time - game.ReleaseTime, 3);
                // The speed is hidden at level 3, as the manifest's level descriptions say.
                if (game.FairnessLevel <= 2)
                {
                    view["pitch_speed_mph"] = Math.Round(game.LastPitchSpeedMph, 1);
                }
            }
            return view;
        }

        /// <summary>
        /// Built once per instance. Its numbers must agree with the code above, such as levels 1 to
        /// 3, the angle range of ±12 and the default power of 0.9, so any change to Act needs the
        /// same change here.
        /// </summary>
        public GameManifest Manifest { get; } = new GameManifest
        {
            Id = ProgramId,
            Name = "Pixel Baseball Derby",
            Objective = "Hit as many home runs as you can before you make 10 outs.",
            Rules = new[]
            {
                "A pitcher throws one pitch at a time. You may swing once per pitch, or not swing (take).",
                "Every swing that is not a home run is an out: a miss, a foul, a ground out, a fly out, or off the wall.",
                "Taking a pitch costs nothing: no out, no score. Taking is a legal way to study pitches.",
                "The derby ends after 10 outs. Your score is the number of home runs."
            },
            Scoring = "Home runs. The longest home run (feet) is also tracked. Scores are recorded with the level played.",
            TimingFacts = new[]
            {
                "After pitch_windup, the ball is released 0.9 s later (pitch_release).",
                "Pitches are 52-62 mph. The ball reaches the plate roughly 0.6-0.75 s after release; faster pitches arrive sooner.",
                "To hit the ball your swing must be timed to the moment the ball crosses the plate, within a few tens of milliseconds.",
                "Results come about 0.5-2 s after the pitch; the next windup begins about 0.8 s after the result clears.",
                "Coordinates: x is horizontal in metres (0 = middle of the plate), y is height in metres, z_to_plate is the distance in front of the plate in metres (it counts down to 0 as the ball arrives). Release is about 16.4 m from the plate."
            },
            Levels = new List<GameLevel>
            {
                new GameLevel
                {
                    // These level numbers are the only values Act's start check accepts.
                    Level = 1,
                    Name = "open",
                    Reveals = "pitch_release includes speed_mph AND the exact crossing_in_s (seconds after release) and crossing_x/crossing_y. Timing is given; you only decide when and how to swing."
                },
                new GameLevel
                {
                    Level = 2,
                    Name = "perceptual",
                    Reveals = "pitch_release includes speed_mph but NOT the crossing time. You must predict the arrival from the speed and the ball positions, then learn from the timing_error_ms in each result."
                },
                new GameLevel
                {
                    Level = 3,
                    Name = "raw",
                    Reveals = "pitch_release includes nothing. Only ball positions each frame. You must estimate the speed yourself from the first positions, then predict the arrival."
                }
            },
            Inputs = new List<GameSignal>
            {
                new GameSignal { Name = "session_start", Description = "A derby began.", Fields = "level, outs_per_game, best_score", When = "once, after the start action" },
                new GameSignal { Name = "pitch_windup", Description = "The pitcher started the windup.", Fields = "release_in_s (0.9)", When = "once per pitch" },
                new GameSignal { Name = "pitch_release", Description = "The ball left the pitcher's hand. From this moment you may swing.", Fields = "level; speed_mph (levels 1-2); crossing_in_s, crossing_x, crossing_y (level 1 only). The event's time is the release time.", When = "once per pitch" },
                new GameSignal { Name = "ball", Description = "The ball's position as a player sees it.", Fields = "t (seconds since release), x, y, z_to_plate (metres)", When = "every frame while the pitch is in flight (about 60 per second), at every level" },
                new GameSignal { Name = "result", Description = "What happened on this pitch, including the truth you need to learn from.", Fields = "outcome (home_run | strike | take | foul | ground_out | fly_out | off_the_wall), swung, timing_error_ms (positive = you swung EARLY, negative = LATE), miss_reason (TooEarly | TooLate | OffEndOfBat | SwungUnder | SwungOver), crossing_in_s, crossing_x, crossing_y (the true crossing, revealed after the pitch at every level), pitch_speed_mph, swing_time_since_release_s, bat_speed_mph, attack_angle_offset_deg, exit_velocity_mph, launch_angle_deg, distance_ft, home_runs, outs", When = "once per pitch, after the ball is resolved" },
                new GameSignal { Name = "session_over", Description = "The derby ended.", Fields = "home_runs, outs, longest_ft, best_score, new_record, level", When = "once, after the 10th out" },
                new GameSignal { Name = "tick", Description = "A frame passed (for polling with game.observe()).", Fields = "dt (seconds)", When = "every frame while you are in the game" }
            },
            Actions = new List<GameSignal>
            {
                new GameSignal { Name = "start", Description = "Start a derby at a fairness level. The level is chosen here, at the start of each derby.", Fields = "level (1 | 2 | 3)", When = "on the title screen or after a derby ends" },
                new GameSignal { Name = "swing", Description = "Swing the bat. 'at' is the game time of bat-ball contact; omit it to swing now. Call it as soon as you know when to swing: a scheduled swing is exact to the millisecond, a swing called 'now' is only as exact as the frame.", Fields = "at (game time in seconds, optional), angle (degrees, -12 chop .. +12 uppercut, default 0), power (0..1, default 0.9; bat speed 55-85 mph)", When = "between pitch_release and the result, once per pitch" },
                new GameSignal { Name = "take", Description = "Deliberately let the pitch pass (equivalent to not swinging).", Fields = "", When = "during a pitch" },
                new GameSignal { Name = "quit", Description = "Leave the arcade. The last report stays readable.", Fields = "", When = "any time" }
            },
            Tips = new[]
            {
                "A home run needs good timing (timing_error_ms near 0), a high bat speed (power near 1) and a launch angle around 20-30 degrees: try angle +4 to +8.",
                "At level 2, estimate arrival as (16.4 m / speed in m/s) and then correct it: air drag slows the ball, so the real crossing is later than that estimate. Use the timing_error_ms feedback to tune a constant offset.",
                "At level 3, two early ball events give you the speed: (z1 - z2) / (t2 - t1).",
                "Taking a few pitches first and reading crossing_in_s in their results is a cheap way to calibrate before swinging.",
                "Use remember()/recall() to keep your calibration between derbies: that is how you get better over time.",
                "One derby per decision: the door opens only for a deliberate move_to of the entrance, and after a derby it stays shut until you read game_report. Don't write loops that re-enter by themselves; end the play program with game.quit() in on('session_over')."
            }
        };
    }
}
