/*
 * Runs a ten-shot street-hockey shootout against a simulated goalie as a state machine (Title,
 * Intro, Ready, Windup, Flight, Result, Set, Over), reporting each step to subscribers as a named
 * event with a JObject payload and a timestamp. Launch builds the rink, figures, ball and camera;
 * callers then drive play through StartSession and Shoot, which return null on success or a reason
 * string. Update advances states by elapsed StateTime and poses both figures, and LateUpdate pins
 * the ball to the blade tip except in Flight and Result. Shoot picks the true crossing point,
 * Release passes it to HockeyGoalie, UpdateFlight moves the ball and ticks the goalie, and Resolve
 * scores the shot and teaches the goalie the requested target. The best goal count persists across
 * runs in PlayerPrefs.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace StreetHockey
{
    /// <summary>
    /// Street Hockey Shootout. Every observation the agent gets is a
    /// structured event on the bridge.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public class HockeyGame : MonoBehaviour
    {
        /// <summary>
        /// StartSession is accepted only from Title or Over; once a session is running, Result
        /// loops through Set back to Ready until the last shot, then goes to Over.
        /// </summary>
        public enum State { Title, Intro, Ready, Windup, Flight, Result, Set, Over }
        /// <summary>
        /// Changes only through SetState, which also restarts the StateTime clock.
        /// </summary>
        public State Current { get; private set; } = State.Title;

        /// <summary>
        /// The goalie profile is rebuilt from this only in Initialize and StartSession; EnterReady
        /// also reads it live to decide whether shot_ready carries the extra goalie hints.
        /// </summary>
        public int FairnessLevel { get; set; } = 2;
        public string ShooterName { get; set; } = "Agent";
        public int Goals { get; private set; }
        public int ShotsTaken { get; private set; }
        public int BestGoals { get; private set; }

        const string BestKey = "StreetHockey.BestGoals";
        const int ShotsPerSession = 10;

        // Geometry.
        const float ShotDistance = 8f;
        /// <summary>
        /// Half-width of the band around the posts and crossbar that counts as a hit; it also
        /// insets the in-net region in Resolve.
        /// </summary>
        const float PostRadius = 0.035f;

        // Timing (seconds).
        public const float IntroSeconds = 9.5f;
        const float SetSeconds = 1.2f;
        const float WindupSeconds = 0.45f;
        const float ResultSeconds = 1.8f;
        const float SwingSeconds = 0.15f;
        /// <summary>
        /// Result relaxes the stick from 0.5 s to 1.4 s, so the pose is back at rest before
        /// ResultSeconds (1.8 s) moves on.
        /// </summary>
        const float RelaxDelay = 0.5f;
        const float RelaxSeconds = 0.9f;

        // Shot speed.
        const float MinSpeed = 12f; // 43 km/h
        /// <summary>
        /// Flight time is ShotDistance / speed: 8 / 12 ≈ 0.667 s at zero power and 8 / 30 ≈ 0.267 s
        /// at full power.
        /// </summary>
        const float MaxSpeed = 30f; // 108 km/h
        /// <summary>
        /// Standard deviation of the Gaussian aim error in metres, interpolated by power.
        /// </summary>
        const float MinScatter = 0.03f;
        const float MaxScatter = 0.12f;

        // World.
        Camera cam;
        HockeyFigure shooter;
        HockeyFigure goalie;
        Transform ball;
        Transform ballShadow;
        Transform root;
        Material matBall;
        public HockeyGoalie Goalie { get; private set; }

        // Shot math.
        float stateStart;
        /// <summary>
        /// Target is the clamped request; crossing adds random scatter and is what gets scored.
        /// </summary>
        Vector2 target;    // where the agent asked for (rink metres)
        Vector2 crossing;  // where it actually crossed the plane
        float power;
        float speed;
        float flightSeconds;
        Vector3 releasePoint;
        float shotPhase;
        /// <summary>
        /// Time.time when the ball left the blade; UpdateFlight and the goalie's reaction delay
        /// count from here.
        /// </summary>
        public float ReleaseTime { get; private set; }

        public float StateTime => Time.time - stateStart;

        /// <summary>0 on the title, 0..1 through the authored broadcast intro, 1.0 once past it.</summary>
        public float IntroProgress => Current == State.Intro ? Mathf.Clamp01(StateTime / IntroSeconds)
            : Current == State.Title ? 0f : 1f;

        // The event bridge subscribes here. Data is a JObject built right here.
        public event Action<string, JObject, float> Emitted;

        // ---- Setup ------------------------------------------------------

        public static HockeyGame Launch(Vector3 origin, Camera camera)
        {
            var go = new GameObject("Street Hockey Shootout") { transform = { position = origin } };
            var game = go.AddComponent<HockeyGame>();
            game.Initialize(camera);
            return game;
        }

        /// <summary>
        /// BestGoals is loaded before anything else; the rink must be built first because it
        /// supplies matBall, which BuildFigures puts on the ball.
        /// </summary>
        void Initialize(Camera camera)
        {
            root = transform;
            cam = camera;
            BestGoals = PlayerPrefs.GetInt(BestKey, 0);

            HockeyRink.Build(root, out matBall);
            BuildFigures();
            SetupCamera();

            // The first goalie uses the default FairnessLevel of 2 until StartSession replaces it.
            Goalie = new HockeyGoalie(ProfileFor(FairnessLevel));
            Goalie.Prepare();
            SetState(State.Title);
        }

        void BuildFigures()
        {
            var matSkin = HockeyRink.Lit("Skin", new Color(0.78f, 0.62f, 0.50f));
            var matJShoot = HockeyRink.Lit("Jersey Shooter", new Color(0.10f, 0.50f, 0.85f));
            var matJGoalie = HockeyRink.Lit("Jersey Goalie", new Color(0.85f, 0.15f, 0.12f));
            var matPants = HockeyRink.Lit("Pants", new Color(0.12f, 0.12f, 0.14f));
            var matGear = HockeyRink.Lit("Gear", new Color(0.92f, 0.92f, 0.90f), 0.1f, 0.35f);
            var matLeather = HockeyRink.Lit("Leather", new Color(0.55f, 0.33f, 0.16f), 0f, 0.45f);
            var matAccent = HockeyRink.Neon("Accent", new Color(0.10f, 0.85f, 1f), 2f);

            shooter = HockeyFigure.Build("Shooter", root, HockeyFigure.Kind.Shooter,
                matSkin, matJShoot, matPants, matPants, matAccent, matLeather);
            shooter.transform.localPosition = new Vector3(0.6f, 0f, -8.6f);

            // The goalie stands 1 m in front of the goal plane (z = 0), turned 180° to face the
            // shooter at z = -8.6.
            goalie = HockeyFigure.Build("Goalie", root, HockeyFigure.Kind.Goalie,
                matSkin, matJGoalie, matPants, matGear, matAccent, matLeather);
            goalie.transform.localPosition = new Vector3(0f, 0f, -1f);
            goalie.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            goalie.SetCrouch(0.4f);

            var ballGo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            ballGo.name = "Ball";
            // The ball and its shadow are moved only by code, so their colliders are removed.
            Destroy(ballGo.GetComponent<Collider>());
            ballGo.transform.SetParent(root, false);
            ballGo.transform.localScale = Vector3.one * 0.10f;
            ballGo.GetComponent<Renderer>().sharedMaterial = matBall;
            ball = ballGo.transform;

            var sh = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            sh.name = "Ball Shadow";
            Destroy(sh.GetComponent<Collider>());
            sh.transform.SetParent(root, false);
            sh.transform.localScale = new Vector3(0.12f, 0.002f, 0.12f);
            sh.GetComponent<Renderer>().sharedMaterial =
                HockeyRink.Lit("Shadow", new Color(0.05f, 0.05f, 0.05f));
            ballShadow = sh.transform;

            // Ready on the ice until a session starts.
            ball.localPosition = new Vector3(0.1f, 0.045f, -8f);
        }

        void SetupCamera()
        {
            gameObject.AddComponent<HockeyBroadcast>().Bind(this, cam, ball);
        }

        /// <summary>
        /// Level 1 reacts slower, reads worse and remembers fewer shots; level 3 is sharper and
        /// leans harder on past setups; any other value, including 2, gets the middle profile.
        /// </summary>
        static HockeyGoalie.Profile ProfileFor(int level) => level switch
        {
            1 => new HockeyGoalie.Profile
            {
                ReactionSeconds = 0.26f, ReadNoise = 0.12f,
                LateralSpeed = 3.4f, Anticipation = 0.25f, Memory = 6,
            },
            3 => new HockeyGoalie.Profile
            {
                ReactionSeconds = 0.18f, ReadNoise = 0.06f,
                LateralSpeed = 4.0f, Anticipation = 0.65f, Memory = 10,
            },
            _ => new HockeyGoalie.Profile
            {
                ReactionSeconds = 0.22f, ReadNoise = 0.08f,
                LateralSpeed = 3.6f, Anticipation = 0.45f, Memory = 8,
            },
        };

        // ---- Commands (bridge / autopilot) ------------------------------

        /// <summary>Returns null on success or a reason string on failure.</summary>
        public string StartSession(int level)
        {
            // Shoot, Resolve and EnterOver never reach Title or Over mid-session, so this rejects
            // every call made during play.
            if (Current != State.Title && Current != State.Over)
                return "a shootout is already in progress";
            if (level < 1 || level > 3)
                return "level must be 1, 2 or 3";

            FairnessLevel = level;
            // A fresh goalie starts with no remembered targets, so anticipation from a previous
            // session does not carry over.
            Goalie = new HockeyGoalie(ProfileFor(level));
            Goalie.Prepare();
            Goals = 0;
            ShotsTaken = 0;
            SetState(State.Intro);

            Emit("session_start", new JObject
            {
                ["level"] = level,
                ["shots_per_session"] = ShotsPerSession,
                ["best_goals"] = BestGoals,
                ["intro_s"] = IntroSeconds,
            });
            return null;
        }

        /// <summary>
        /// x = lateral offset in metres (0 center, clamped to -1.3..1.3),
        /// y = height in metres (clamped to 0..1.6), power = 0..1 (maps to
        /// 43..108 km/h). Harder shots scatter more around the target.
        /// Returns null on success or a reason string on failure.
        /// </summary>
        public string Shoot(float x, float y, float pow)
        {
            if (Current != State.Ready)
                return "not ready to shoot (wait for shot_ready)";

            // Lateral aim is clamped past the 0.915 m half-width, and height past the 1.22 m bar,
            // so a requested shot can still miss or hit steel on purpose.
            target = new Vector2(Mathf.Clamp(x, -1.3f, 1.3f), Mathf.Clamp(y, 0f, 1.6f));
            power = Mathf.Clamp01(pow);
            // Example: power 0.5 gives speed 21 m/s (about 76 km/h), scatter 0.075 m and flight 8
            // / 21 ≈ 0.381 s.
            speed = Mathf.Lerp(MinSpeed, MaxSpeed, power);
            float scatter = Mathf.Lerp(MinScatter, MaxScatter, power);
            // Vertical spread is 80% of lateral spread; the crossing is not clamped afterwards, so
            // scatter can carry it outside the frame.
            var jitter = new Vector2(Gaussian() * scatter, Gaussian() * scatter * 0.8f);
            crossing = target + jitter;
            // Keeps the crossing just above the ice even when the target is 0 and the jitter is
            // negative.
            crossing.y = Mathf.Max(0.02f, crossing.y);
            flightSeconds = ShotDistance / speed;

            // The shot is not fired here; Update calls Release once WindupSeconds have passed in
            // Windup.
            SetState(State.Windup);
            return null;
        }

        // ---- State machine ----------------------------------------------

        void SetState(State s)
        {
            Current = s;
            stateStart = Time.time;
        }

        void EnterReady()
        {
            SetState(State.Ready);
            // Prepare recomputes the ready stance from remembered targets, so the goalie's
            // position and lean can change between shots.
            Goalie.Prepare();
            goalie.SetButterfly(0f);
            goalie.SetGlove(0f);
            goalie.SetBlocker(0f);
            goalie.SetLean(Goalie.Lean);

            // Counts include the coming shot: with ShotsTaken 3 this reports shot 4 and shots_left
            // 7.
            var data = new JObject
            {
                ["shot"] = ShotsTaken + 1,
                ["shots_left"] = ShotsPerSession - ShotsTaken,
                ["goals"] = Goals,
                ["level"] = FairnessLevel,
                ["goalie_x"] = Round(Goalie.X, 2),
                ["goalie_depth_m"] = 1.0f,
                ["shot_distance_m"] = ShotDistance,
            };
            // Only level 1 exposes the goalie's lean, reaction and speed. A positive lean (mean
            // remembered target x divided by the half-width) above 0.05 reports the left side as
            // open.
            if (FairnessLevel <= 1)
            {
                data["goalie_lean"] = Round(Goalie.Lean, 2);
                data["goalie_reaction_ms"] = Round(Goalie.Settings.ReactionSeconds * 1000f, 0);
                data["goalie_lateral_speed_mps"] = Goalie.Settings.LateralSpeed;
                data["open_side"] = Goalie.Lean > 0.05f ? "left" : Goalie.Lean < -0.05f ? "right" : "either";
            }
            Emit("shot_ready", data);
        }

        void Update()
        {
            float t = StateTime;
            switch (Current)
            {
                case State.Intro:
                    // StateTime restarts in SetState, so each threshold below is measured from
                    // entry into the current state.
                    if (t >= IntroSeconds) EnterReady();
                    break;

                case State.Windup:
                    // Coil: blade comes back over the shoulder.
                    shotPhase = 0.75f * Mathf.Clamp01(t / WindupSeconds);
                    if (t >= WindupSeconds) Release();
                    break;

                case State.Flight:
                    // The stick finishes through the stroke just after
                    // release, then holds finished.
                    shotPhase = 0.75f + 0.25f * Mathf.Clamp01(t / SwingSeconds);
                    UpdateFlight();
                    break;

                case State.Result:
                    // Smoothstep return: at t = 0.95 s, back = 0.5 and shotPhase = 0.5; the phase
                    // reaches 0 at t = 1.4 s.
                    float back = Mathf.Clamp01((t - RelaxDelay) / RelaxSeconds);
                    shotPhase = 1f - back * back * (3f - 2f * back);
                    if (t >= ResultSeconds)
                    {
                        // ShotsTaken has already been incremented in Resolve, so the tenth result
                        // leads to Over instead of another Set.
                        if (ShotsTaken >= ShotsPerSession) EnterOver();
                        else SetState(State.Set);
                    }
                    break;

                case State.Set:
                    shotPhase = 0f;
                    if (t >= SetSeconds) EnterReady();
                    break;

                default:
                    shotPhase = 0f;
                    break;
            }

            bool atIce = Current == State.Title || Current == State.Intro
                || Current == State.Ready || Current == State.Set || Current == State.Over;

            shooter.SetShot(shotPhase);
            shooter.SetIdle(atIce ? 1f : 0f);
            goalie.SetIdle(atIce ? 1f : 0f);

            // The goalie stands at its slide position and follows the ball
            // with its head.
            var onIce = new Vector3(Goalie.X, 0f, -1f);
            goalie.transform.localPosition = onIce;

            Vector3 toPuck = ball.localPosition - onIce;
            float yaw = Mathf.Atan2(toPuck.x, -toPuck.z) * Mathf.Rad2Deg;
            // Pitch is measured from a 1.2 m head height, with the forward distance floored at 0.3
            // m. Example: ball at (0.1, 0.045, -8) and goalie at (0, 0, -1) give yaw ≈ 0.8° and
            // pitch ≈ 9.4°.
            float pitch = -Mathf.Atan2(toPuck.y - 1.2f, Mathf.Max(0.3f, -toPuck.z)) * Mathf.Rad2Deg;
            goalie.SetTrack(yaw, pitch);

            switch (Current)
            {
                case State.Flight:
                {
                    // Crouch deepens as the ball nears the goal.
                    float toGoal = Mathf.InverseLerp(ShotDistance, 0f, -ball.localPosition.z);
                    goalie.SetCrouch(Mathf.Lerp(0.8f, 1.0f, toGoal));
                    goalie.SetButterfly(Goalie.Butterfly ? 1f : 0f);
                    goalie.SetGlove(Goalie.GloveUp ? 1f : 0f);
                    goalie.SetBlocker(Goalie.BlockerOut ? 1f : 0f);
                    // Reach is the read point's lateral offset from the goalie's current X, with
                    // the sign flipped, plus the read height.
                    goalie.SetReach(-(Goalie.ReadPoint.x - Goalie.X), Goalie.ReadPoint.y);
                    // Lean saturates once the ball is 0.6 m to either side of the goalie.
                    goalie.SetLean(Mathf.Clamp(toPuck.x / 0.6f, -1f, 1f));
                    break;
                }
                case State.Intro:
                    // Crouch ramps from 0.35 to 0.75 between 70% and 95% of the intro, about 6.65
                    // s to 9.0 s.
                    goalie.SetCrouch(Mathf.Lerp(0.35f, 0.75f, Mathf.InverseLerp(0.7f, 0.95f, IntroProgress)));
                    goalie.SetLean(0f);
                    break;
                case State.Ready:
                case State.Windup:
                case State.Set:
                    goalie.SetCrouch(Current == State.Windup ? 0.95f : 0.75f);
                    goalie.SetLean(Goalie.Lean);
                    break;
                // The pose from the last Flight frame is held through Result.
                case State.Result:
                    break;
                default:
                    goalie.SetCrouch(0.35f);
                    goalie.SetLean(0f);
                    break;
            }
        }

        /// <summary>
        /// Pose first, then the ball, because the puck has to meet the blade.
        /// While it waits to be shot it travels with the blade.
        /// </summary>
        void LateUpdate()
        {
            // During Flight and Result the ball position belongs to UpdateFlight, so the blade
            // must not pull it back.
            if (Current is State.Flight or State.Result) return;
            if (shooter.BladeTip == null) return;

            Vector3 p = root.InverseTransformPoint(shooter.BladeTip.position);
            // Same 0.045 m floor as the release point, so the ball does not sink into the ice when
            // the blade dips.
            p.y = Mathf.Max(0.045f, p.y);
            ball.localPosition = p;
            ballShadow.localPosition = new Vector3(p.x, 0.002f, p.z);
        }

        void Release()
        {
            // The ball has followed the blade tip through the windup, so flight starts from where
            // the stick actually is.
            releasePoint = ball.localPosition;
            releasePoint.y = Mathf.Max(0.045f, releasePoint.y);
            SetState(State.Flight);
            ReleaseTime = Time.time;
            // The goalie reads the true crossing (it adds its own noise) at the release frame and
            // commits to it.
            Goalie.OnShotReleased(crossing, flightSeconds);

            Emit("shot_fired", new JObject
            {
                ["target_x"] = Round(target.x, 2),
                ["target_y"] = Round(target.y, 2),
                ["power"] = Round(power, 2),
                ["speed_kmh"] = Round(speed * 3.6f, 0),
                ["flight_s"] = Round(flightSeconds, 3),
            });
        }

        void UpdateFlight()
        {
            float t = Time.time - ReleaseTime;
            // Passing time since release lets the goalie hold still for its reaction delay before
            // sliding.
            Goalie.Tick(t, Time.deltaTime);

            // Position is a straight linear interpolation in time; there is no drag or gravity
            // model.
            float traveled = Mathf.Clamp01(t / flightSeconds);
            var crossingPoint = new Vector3(crossing.x, crossing.y, 0f);
            Vector3 p = Vector3.Lerp(releasePoint, crossingPoint, traveled);
            // Small arc so it does not visually teleport off the blade.
            p.y += Mathf.Sin(traveled * Mathf.PI) * MaxScatter * (1f - power);
            ball.localPosition = p;
            ballShadow.localPosition = new Vector3(p.x, 0.002f, p.z);

            // Emitted once per frame for the whole flight, including the final frame.
            Emit("ball", new JObject
            {
                ["t"] = Round(t, 3),
                ["x"] = Round(p.x, 3),
                ["y"] = Round(p.y, 3),
                ["z_to_goal"] = Round(-p.z, 3),
            });

            // Resolve switches to Result, so UpdateFlight is not called again for this shot.
            if (traveled >= 1f) Resolve();
        }

        void Resolve()
        {
            // Post and crossbar first: a shot hitting steel never reaches
            // the goalie's coverage area in this model.
            bool hitPost = Mathf.Abs(Mathf.Abs(crossing.x) - HockeyGoalie.GoalHalfWidth) <= PostRadius
                           && crossing.y <= HockeyGoalie.GoalHeight + PostRadius;
            bool hitBar = Mathf.Abs(crossing.y - HockeyGoalie.GoalHeight) <= PostRadius
                          && Mathf.Abs(crossing.x) <= HockeyGoalie.GoalHalfWidth + PostRadius;

            string outcome;
            string savedBy = null;
            // Strictly inside the bands: |x| < 0.88 and y < 1.185, so every crossing outside both
            // the bands and this region is a miss.
            bool inNet = Mathf.Abs(crossing.x) < HockeyGoalie.GoalHalfWidth - PostRadius
                        && crossing.y < HockeyGoalie.GoalHeight - PostRadius;

            // The goalie's coverage is checked only for shots that are in the net, so savedBy
            // stays null for posts and misses.
            if (hitPost || hitBar) outcome = "post";
            else if (!inNet) outcome = "miss";
            else if (Goalie.Saves(crossing, out savedBy)) outcome = "save";
            else outcome = "goal";

            ShotsTaken++;
            if (outcome == "goal") Goals++;
            // The goalie learns the requested target, not the scattered crossing, and learns from
            // every outcome.
            Goalie.Learn(target);

            var data = new JObject
            {
                ["outcome"] = outcome,
                ["shot"] = ShotsTaken,
                ["target_x"] = Round(target.x, 2),
                ["target_y"] = Round(target.y, 2),
                ["cross_x"] = Round(crossing.x, 2),
                ["cross_y"] = Round(crossing.y, 2),
                ["scatter_m"] = Round(Vector2.Distance(target, crossing), 2),
                ["power"] = Round(power, 2),
                ["speed_kmh"] = Round(speed * 3.6f, 0),
                ["goalie_x_at_cross"] = Round(Goalie.X, 2),
                ["goalie_move"] = Goalie.Butterfly ? "butterfly" : Goalie.GloveUp ? "glove" : Goalie.BlockerOut ? "blocker" : "stand",
                ["goalie_reaction_ms"] = Round(Goalie.Settings.ReactionSeconds * 1000f, 0),
                ["goals"] = Goals,
                ["shots_taken"] = ShotsTaken,
                ["shots_per_session"] = ShotsPerSession,
            };
            if (savedBy != null) data["saved_by"] = savedBy;
            Emit("result", data);

            SetState(State.Result);
        }

        void EnterOver()
        {
            // Strictly greater: matching the best score neither writes PlayerPrefs nor sets
            // new_record.
            bool record = Goals > BestGoals;
            if (record)
            {
                BestGoals = Goals;
                PlayerPrefs.SetInt(BestKey, BestGoals);
                PlayerPrefs.Save();
            }
            SetState(State.Over);
            Emit("session_over", new JObject
            {
                ["goals"] = Goals,
                ["shots"] = ShotsTaken,
                ["best_goals"] = BestGoals,
                ["new_record"] = record,
                ["level"] = FairnessLevel,
            });
        }

        /// <summary>
        /// With no subscriber the event is simply dropped; the game runs the same either way.
        /// </summary>
        void Emit(string name, JObject data) => Emitted?.Invoke(name, data, Time.time);

        /// <summary>
        /// Math.Round(double, int) rounds midpoints to even by default, and the result is cast back
        /// to float.
        /// </summary>
        static float Round(float v, int digits) => (float)Math.Round(v, digits);

        static float Gaussian()
        {
            // u1 is floored above zero because Random.value can be exactly 1, and Log(0) would give
            // an infinite sample. This is the Box-Muller transform and returns a standard normal value.
            float u1 = Mathf.Max(1e-6f, 1f - Random.value);
            float u2 = Random.value;
            return Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Cos(2f * Mathf.PI * u2);
        }
    }
}
