/*
 * Wraps the shootout game so an agent can drive it through named actions and JSON. Start launches
 * the game at the context origin and subscribes to its events; Act turns actions into game calls
 * and returns an error message or null; Observe takes a snapshot of live state. OnGameEvent keeps
 * a running list of shot summaries, rebuilds LastReport from it, and then forwards every event
 * through Emitted. Stop unsubscribes and destroys the game object, after which Act and Observe
 * report that nothing is running. Manifest is fixed descriptive text about the rules, timing,
 * levels and signals.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Platform.Programs
{
    /// <summary>
    /// The street-hockey shootout program: <see cref="StreetHockey.HockeyGame"/> behind
    /// <see cref="IProgram"/>, <see cref="IAgentPlayable"/> and a JSON manifest. The game
    /// is launched at the program context's origin, with its camera.
    ///
    /// The contract: each of 10 shots, <c>shot_ready</c> says where the goalie is and
    /// (at level 1) which way it is leaning; the player names a target and a power with
    /// <c>shoot({x, y, power})</c>; the ball flies, the goalie moves at its own pace,
    /// and <c>result</c> names the outcome and the data behind it. Each level is a
    /// fairness level, chosen with the start action.
    /// </summary>
    public sealed class StreetHockeyProgram : IProgram, IAgentPlayable
    {
        public const string ProgramId = "street-hockey";

        /// <summary>
        /// Null before Start and after Stop; Act and Observe check it first and return a "not
        /// running" answer instead of touching the game.
        /// </summary>
        StreetHockey.HockeyGame game;
        ProgramContext context;
        /// <summary>
        /// One trimmed summary per result event of the current shootout, in shot order; it is
        /// cleared on session_start so each report covers only the running session.
        /// </summary>
        readonly System.Collections.Generic.List<JObject> shots = new System.Collections.Generic.List<JObject>();
        /// <summary>
        /// The fairness level of the last successful start, defaulting to 2. It is used when start
        /// omits a level and is written into per-shot reports. It lives on the instance, so it
        /// survives Stop and a later Start.
        /// </summary>
        int level = 2;

        public string Id => ProgramId;
        public string DisplayName => "Street Hockey Shootout";
        public event Action<GameEvent> Emitted;
        public JObject LastReport { get; private set; }

        public void Start(ProgramContext ctx)
        {
            context = ctx;
            game = StreetHockey.HockeyGame.Launch(ctx.Origin, ctx.Camera);
            // Applies the remembered level before any session exists, so the game shows the same
            // level a previous start chose.
            game.FairnessLevel = level;
            // Uses the display name of the world entity registered as "agent", or the literal
            // "Agent" when none is found.
            game.ShooterName = World.WorldEntity.TryGet("agent", out World.WorldEntity agent)
                ? agent.DisplayName : "Agent";
            // The handler is attached only after the game is configured, so every event it raises
            // reaches OnGameEvent and then Emitted.
            game.Emitted += OnGameEvent;
        }

        public void Stop()
        {
            if (game != null)
            {
                // The handler is detached before Destroy so that nothing the game raises
                // afterwards reaches this program.
                game.Emitted -= OnGameEvent;
                UnityEngine.Object.Destroy(game.gameObject);
            }
            game = null;
        }

        /// <summary>
        /// The game's event callback. It updates the shot list and LastReport for the three events
        /// it knows; every other event, such as ball or tick, passes straight through.
        /// </summary>
        void OnGameEvent(string name, JObject data, float time)
        {
            switch (name)
            {
                case "session_start":
                    // A new shootout starts with an empty history; the previous LastReport stays
                    // until the first result replaces it.
                    shots.Clear();
                    break;
                case "result":
                    // Only per-shot fields are kept. The running totals goals and shots_taken are
                    // cumulative, so they go into the report itself rather than into each shot.
                    shots.Add(new JObject
                    {
                        ["outcome"] = data["outcome"],
                        ["target_x"] = data["target_x"], ["target_y"] = data["target_y"],
                        ["cross_x"] = data["cross_x"], ["cross_y"] = data["cross_y"],
                        ["power"] = data["power"],
                        ["goalie_x_at_cross"] = data["goalie_x_at_cross"],
                        ["goalie_move"] = data["goalie_move"],
                        ["saved_by"] = data["saved_by"],
                    });
                    // An in-progress report with finished false. Its level comes from the field,
                    // while the final report takes level from the session_over event.
                    LastReport = new JObject
                    {
                        ["program"] = ProgramId,
                        ["finished"] = false,
                        ["level"] = level,
                        ["goals"] = data["goals"],
                        ["shots_taken"] = data["shots_taken"],
                        ["shots"] = new JArray(shots),
                    };
                    break;
                case "session_over":
                    // The final report reads shots_taken from the event's "shots" field and adds
                    // best_goals and new_record, which only session_over carries.
                    LastReport = new JObject
                    {
                        ["program"] = ProgramId,
                        ["finished"] = true,
                        ["level"] = data["level"],
                        ["goals"] = data["goals"],
                        ["shots_taken"] = data["shots"],
                        ["best_goals"] = data["best_goals"],
                        ["new_record"] = data["new_record"],
                        ["shots"] = new JArray(shots),
                    };
                    // The explicit casts require session_over to carry goals, shots, level and
                    // new_record as present, non-null values.
                    int goals = (int)data["goals"];
                    // With goals 7, shots 10, level 3 and new_record true, the recorded line reads
                    // "scored 7 of 10 in the Street Hockey Shootout (level 3), a new best".
                    string msg = $"scored {goals} of {(int)data["shots"]} in the Street Hockey Shootout (level {(int)data["level"]})";
                    if ((bool)data["new_record"]) msg += ", a new best";
                    context.RecordEvent(msg);
                    break;
            }
            // Forwarding happens after LastReport is updated, so a listener reacting to result or
            // session_over already sees the matching report.
            Emitted?.Invoke(new GameEvent(name, data, time));
        }

        /// <summary>
        /// Returns null on success and a human-readable message otherwise; the agent side gets no
        /// exceptions for a wrong action name.
        /// </summary>
        public string Act(string action, JObject args)
        {
            if (game == null) return "the game is not running";
            // Null arguments are treated as an empty object, so every field below falls back to
            // its default.
            args ??= new JObject();
            switch (action)
            {
                case "start":
                    // A missing level reuses the remembered one. The new level is stored only when
                    // StartSession returns no error, so a rejected start, for example level 5,
                    // leaves the previous level in place.
                    int lvl = (int?)args["level"] ?? level;
                    var err = game.StartSession(lvl);
                    if (err == null) level = lvl;
                    return err;
                case "shoot":
                    // The defaults are x 0 (goal centre), y 0.6 m and power 0.7. Range checks on
                    // these values are left to game.Shoot, and its message is returned unchanged.
                    return game.Shoot((float?)args["x"] ?? 0f, (float?)args["y"] ?? 0.6f,
                                      (float?)args["power"] ?? 0.7f);
                case "quit":
                    // Returns null even when no exit handler is set, so quit always looks
                    // successful to the caller.
                    context.RequestExit?.Invoke();
                    return null;
            }
            return $"unknown action '{action}' (start, shoot, quit)";
        }

        /// <summary>
        /// A live snapshot that is independent of events. It can be polled at any time and never
        /// changes LastReport.
        /// </summary>
        public JObject Observe()
        {
            if (game == null) return new JObject { ["state"] = "not running" };
            // The state is the game's current enum value, lower-cased. goalie_x is rounded to 2
            // decimals (0.3456 gives 0.35) and time to 3. shots_per_session is the fixed 10 that
            // the manifest also states.
            var data = new JObject
            {
                ["state"] = game.Current.ToString().ToLowerInvariant(),
                ["level"] = game.FairnessLevel,
                ["goals"] = game.Goals,
                ["shots_taken"] = game.ShotsTaken,
                ["shots_per_session"] = 10,
                ["best_goals"] = game.BestGoals,
                ["goalie_x"] = Math.Round(game.Goalie.X, 2),
                ["time"] = Math.Round(Time.time, 3),
            };
            // Lean is exposed only at level 1 or below, matching the manifest's promise that
            // higher levels reveal just the goalie's x position.
            if (game.FairnessLevel <= 1) data["goalie_lean"] = Math.Round(game.Goalie.Lean, 2);
            return data;
        }

        /// <summary>
        /// Descriptive text only. Nothing in this class reads it back, so its figures, such as 10
        /// shots, the default power 0.7 and the level numbers, are kept consistent with Act and
        /// Observe by hand.
        /// </summary>
        public GameManifest Manifest { get; } = new GameManifest
        {
            Id = ProgramId,
            Name = "Street Hockey Shootout",
            Objective = "Score as many goals as you can in 10 shots against an AI goalie.",
            Rules = new[]
            {
                "A shootout is 10 shots from the shooting line, 8 m in front of the goal. The ball is an orange street-hockey ball.",
                "Each shot you choose where to aim on the goal (x, y), and how hard (power). Then the goalie tries to stop it.",
                "A shot is a goal if it crosses the goal line inside the net and the goalie doesn't reach it; a save if the goalie's body, pads, glove or blocker meet it; a post if it hits the frame; a miss if it goes wide or high.",
                "The goalie is an independent AI: it has a reaction time, a top shuffle speed and a reach. It LEARNS: it remembers where your recent shots went and leans that way before the next one. Predictable shooters get stopped.",
                "Harder shots arrive sooner but are less accurate (the aim scatters more). Accuracy vs. speed is the core trade-off.",
            },
            Scoring = "Goals out of 10. Your best is kept. Scores are recorded with the level played.",
            TimingFacts = new[]
            {
                "After start, an intro plays (the deck, the goalie, the shooter, a count-in) for about 9.5 s before the first shot_ready; session_start carries intro_s. Nothing is lost by waiting: shoot only on shot_ready.",
                "After shot_ready you may shoot at any time; the wind-up and sweep take 0.45 s, then the ball is released (shot_fired).",
                "Flight time is 8 m / speed: about 0.67 s at power 0 (43 km/h) down to 0.27 s at power 1 (108 km/h).",
                "The goalie starts reading the ball only after its reaction time (180-260 ms depending on level), then shuffles sideways at 3.4-4.0 m/s (slower while dropping into the butterfly). A fast shot to a far corner beats a goalie that has not pre-leaned there.",
                "Results come about 1 s after the shot; the next shot_ready about 3 s later (the result holds 1.8 s, then a 1.2 s reset). A full shootout takes about a minute after the intro.",
                "Goal space: x is metres from the goal centre (the net spans -0.915 .. +0.915; + is your right), y is height in metres (0 .. 1.22). The goalie stands 1.0 m in front of the line. Aim scatter is about 3 cm at power 0 and 12 cm at power 1, so corners need some margin.",
            },
            Levels =
            {
                new GameLevel { Level = 1, Name = "open",
                    Reveals = "shot_ready includes the goalie's lean (-1 left .. +1 right), its reaction time, its shuffle speed and which side is open. Slow goalie (260 ms, 3.4 m/s), weak anticipation." },
                new GameLevel { Level = 2, Name = "perceptual",
                    Reveals = "shot_ready includes only the goalie's x position. Average goalie (220 ms, 3.6 m/s); it anticipates your favourite side more. Learn from each result where the goalie went." },
                new GameLevel { Level = 3, Name = "pro",
                    Reveals = "shot_ready includes only the goalie's x position. Sharp goalie (180 ms, 4.0 m/s, precise reads) with strong anticipation over your last 10 shots: you must keep changing your aim." },
            },
            Inputs =
            {
                new GameSignal { Name = "session_start", Description = "A shootout began.",
                    Fields = "level, shots_per_session, best_goals, intro_s (seconds until the first shot_ready)", When = "once, after the start action" },
                new GameSignal { Name = "shot_ready", Description = "The ball is on your stick; shoot when ready.",
                    Fields = "shot, shots_left, goals, level, goalie_x, goalie_depth_m, shot_distance_m; level 1 only: goalie_lean, goalie_reaction_ms, goalie_lateral_speed_mps, open_side",
                    When = "once per shot" },
                new GameSignal { Name = "shot_fired", Description = "The ball left the stick.",
                    Fields = "target_x, target_y, power, speed_kmh, flight_s", When = "once per shot, 0.35 s after shoot" },
                new GameSignal { Name = "ball", Description = "The ball in flight.",
                    Fields = "t (s since release), x, y, z_to_goal (metres)", When = "every frame of the flight" },
                new GameSignal { Name = "result", Description = "What happened, with everything you need to learn.",
                    Fields = "outcome (goal | save | post | miss), shot, target_x, target_y, cross_x, cross_y (where it actually crossed), scatter_m, power, speed_kmh, goalie_x_at_cross, goalie_move (stand | butterfly | glove | blocker), goalie_reaction_ms, saved_by (body | pads | glove | blocker, when saved), goals, shots_taken", When = "once per shot" },
                new GameSignal { Name = "session_over", Description = "The shootout ended.",
                    Fields = "goals, shots, best_goals, new_record, level", When = "once, after the 10th shot" },
                new GameSignal { Name = "tick", Description = "A frame passed.", Fields = "dt", When = "every frame while you are in the game" },
            },
            Actions =
            {
                new GameSignal { Name = "start", Description = "Start a shootout at a fairness level (chosen here, at the start).",
                    Fields = "level (1 | 2 | 3)", When = "on the title screen or after a shootout ends" },
                new GameSignal { Name = "shoot", Description = "Take the shot: aim at (x, y) on the goal with the given power.",
                    Fields = "x (-0.915..0.915, metres from centre, + = right), y (0..1.22 metres), power (0..1; default 0.7)", When = "after shot_ready, once per shot" },
                new GameSignal { Name = "quit", Description = "Leave the deck. The last report stays readable.", Fields = "", When = "any time" },
            },
            Tips = new[]
            {
                "Corners score; the middle doesn't. Aim about 0.15 m inside the post (x = +/-0.76) and 0.2 m under the bar (y = 1.02), so the scatter still lands in the net.",
                "Power around 0.85-0.9 is the sweet spot at 8 m: fast enough to beat the shuffle, accurate enough to hit the corner. Low corners (y = 0.2) work well against a slow goalie; a quick goalie drops into the butterfly and stops them.",
                "Shoot AWAY from the goalie's lean (level 1 tells you; at levels 2-3 infer it from goalie_x and from where it went last time). Alternate sides, or the goalie will learn you.",
                "Low shots meet the butterfly (pads cover the bottom 42 cm); high corners meet the catching glove (on the goalie's left hand, which is on YOUR RIGHT, +x) or the blocker (on your left, -x). The glove reaches a bit further than the blocker.",
                "Keep a per-zone success table with remember()/recall() and shoot where your success rate is highest, with some randomness so the goalie cannot anticipate you.",
                "One shootout per decision: the door opens only for a deliberate move_to of the entrance, and stays shut after a shootout until you read game_report. End the play program with game.quit() in on('session_over').",
            },
        };
    }
}
