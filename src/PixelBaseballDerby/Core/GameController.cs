/*
 * Runs a home run derby as a per-frame state machine: Update dispatches on _state to a handler for
 * title, ready, windup, pitch, flight, result or game over, and each handler times itself from the
 * last SetState or from the absolute release time. Initialize must run first; it stores the
 * settings, builds the camera and child views, loads the saved best score and enters the title
 * state. Each windup generates a pitch path and its plate crossing. A swing during the pitch is
 * resolved against that crossing by BatBallCollision, and a contact is simulated into a hit path
 * by BallFlight and played back. Every outcome then passes through ShowResult before the next
 * pitch or game over, while telemetry goes out through Emitted, stamped with Time.time, and the
 * session total through DerbyFinished.
 */
using System;
using Newtonsoft.Json.Linq;
using PixelBaseballDerby.Gameplay;
using PixelBaseballDerby.Input;
using PixelBaseballDerby.UI;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace PixelBaseballDerby.Core
{
    /// <summary>
    /// Home run derby flow: ready -> windup -> pitch -> optional batted-ball flight -> result.
    /// </summary>
    public sealed class GameController : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for the best home run count, read once in Initialize and written only
        /// when a session beats it.
        /// </summary>
        private const string BestScoreKey = "PixelBaseballDerby.BestScore";
        /// <summary>
        /// Looked up by name only when GameSettings has no sprite material assigned.
        /// </summary>
        private const string UnlitSpriteShader = "Universal Render Pipeline/2D/Sprite-Unlit-Default";

        private GameSettings _settings;
        private PhysicsSettings _physics;
        private SwingSettings _swingSettings;
        private PitchSettings _pitchSettings;
        private PitchGenerator _pitchGenerator;

        private Pitcher _pitcher;
        private Batter _batter;
        private BallView _ball;
        private Hud _hud;
        private SwipeSwingInput _input;
        private RetroAudio _audio;

        // Session state.
        private GameState _state;
        /// <summary>
        /// Time.time at the last SetState; StateTime measures from here, so every Enter method
        /// restarts its state's clock.
        /// </summary>
        private float _stateStartTime;
        private int _homeRuns;
        private int _outs;
        private int _bestScore;
        private float _longestHomeRunFeet;

        // Per pitch state.
        private PitchCrossing _crossing;
        /// <summary>
        /// Absolute Time.time of release, set at windup start to now plus WindupDuration; pitch
        /// path times, crossing time and the result-screen ball replay are all offsets from it.
        /// </summary>
        private float _releaseTime;
        /// <summary>
        /// _swingStarted records the first swing-start input, which starts the batter animation and
        /// blocks a take; _hasSwing records a completed swing command that will be resolved. Both
        /// are reset in StartWindup.
        /// </summary>
        private bool _swingStarted;
        private bool _hasSwing;
        private SwingCommand _swing;
        private float _batSquareTime;        // swing command time + contact delay
        private ContactResult _contact;
        private HitFlight _flight;
        private float _flightStartTime;
        private float _flightDuration;
        private float _resultDuration;
        /// <summary>
        /// True only for strikes, so the missed pitch keeps flying past during the result screen.
        /// </summary>
        private bool _ballFollowsPitch;
        /// <summary>
        /// Both paths are reused for every pitch and hit: they are passed to
        /// PitchGenerator.Generate and BallFlight.SimulateHit to be filled, then sampled with
        /// Evaluate.
        /// </summary>
        private readonly Trajectory _pitchPath = new Trajectory(512);
        private readonly Trajectory _hitPath = new Trajectory(2048);

        private const float GameOverInputDelay = 1.0f; // don't ask to start over the same swing that ended the derby
        /// <summary>
        /// Launch angle in degrees below which a fair, in-park out is reported as a ground out
        /// instead of a fly out.
        /// </summary>
        private const float GroundBallLaunchAngle = 10f;
        /// <summary>
        /// A take is only called once this many seconds have passed after the pitch path ends with
        /// no swing start.
        /// </summary>
        private const float LateSwingGrace = 0.25f;     // a swing slightly late still connects

        private Camera _camera;

        /// <summary>
        /// Controls how much pitch truth goes into pitch_release telemetry: 2 or below adds speed,
        /// and 1 or below also adds crossing time and position.
        /// </summary>
        public int FairnessLevel { get; set; } = 2;
        public int BestScore => _bestScore;

        /// <summary>The touch swing detector.</summary>
        public SwipeSwingInput SwingInput => _input;

        /// <summary>Raised when a session ends, with the final score.</summary>
        public event Action<int, int, float> DerbyFinished;

        /// <summary>Raised for swing telemetry (pitch delivery, ball position, swing, result).</summary>
        public event Action<string, JObject, float> Emitted;

        public GameState State => _state;
        public int HomeRuns => _homeRuns;
        public int Outs => _outs;
        public int OutsPerGame => _settings.OutsPerGame;
        public float LongestHomeRunFeet => _longestHomeRunFeet;
        public float LastPitchSpeedMph => _pitchGenerator.LastSpeedMph;
        public float ReleaseTime => _releaseTime;

        /// <summary>
        /// All telemetry goes through here; with no subscribers the null-conditional call does
        /// nothing.
        /// </summary>
        private void Emit(string name, JObject data)
        {
            Emitted?.Invoke(name, data, Time.time);
        }

        /// <summary>
        /// Crossing time in seconds after release plus the crossing x and y, each rounded to 3
        /// decimals; merged into pitch_release and result payloads.
        /// </summary>
        private JObject CrossingTruth()
        {
            return new JObject
            {
                ["crossing_in_s"] = Round(_crossing.Time, 3),
                ["crossing_x"] = Round(_crossing.Position.x, 3),
                ["crossing_y"] = Round(_crossing.Position.y, 3),
            };
        }

        /// <summary>
        /// Math.Round works on the float widened to double and then cast back, so 91.46f with 1
        /// digit gives 91.5.
        /// </summary>
        private static float Round(float v, int digits)
        {
            return (float)Math.Round(v, digits);
        }

        /// <summary>
        /// Builds the result payload in layers: base counts always, swing fields only when swung,
        /// then either the miss reason or contact and flight fields. It reads _swing, _contact and
        /// _flight, so callers must have set them for this pitch first.
        /// </summary>
        private void EmitResult(string outcome, bool swung)
        {
            JObject d = new JObject
            {
                ["outcome"] = outcome,
                ["swung"] = swung,
                ["home_run"] = outcome == "home_run",
                ["pitch_speed_mph"] = Round(_pitchGenerator.LastSpeedMph, 1),
                ["home_runs"] = _homeRuns,
                ["outs"] = _outs,
                ["outs_per_game"] = _settings.OutsPerGame,
            };
            foreach (var kv in CrossingTruth())
            {
                d[kv.Key] = kv.Value;
            }
            if (swung)
            {
                d["bat_speed_mph"] = Round(Units.MetersPerSecondToMph(_swing.BatSpeed), 1);
                d["attack_angle_offset_deg"] = Round(_swing.AttackAngleOffset, 1);
                // Measured from release to the bat arriving square (swing launch plus contact
                // delay), not to the swing input.
                d["swing_time_since_release_s"] = Round(_batSquareTime - _releaseTime, 3);
                d["timing_error_ms"] = Round(_contact.TimingErrorMs, 1);
                d["made_contact"] = _contact.MadeContact;
                if (!_contact.MadeContact)
                {
                    d["miss_reason"] = _contact.Miss.ToString();
                }
                else
                {
                    d["exit_velocity_mph"] = Round(Units.MetersPerSecondToMph(_contact.ExitSpeed), 1);
                    d["launch_angle_deg"] = Round(_contact.LaunchAngle, 1);
                    d["spray_angle_deg"] = Round(_contact.SprayAngle, 1);
                    d["distance_ft"] = Round(Units.MetersToFeet(_flight.Distance), 0);
                    d["max_height_ft"] = Round(Units.MetersToFeet(_flight.MaxHeight), 0);
                    d["hang_time_s"] = Round(_flight.HangTime, 2);
                    d["fair"] = _flight.IsFair;
                    d["hit_wall"] = _flight.HitWall;
                }
            }
            Emit("result", d);
        }

        /// <summary>
        /// The order matters: _settings is stored before ResolveSpriteMaterial and SetupCamera read
        /// it, and the views exist before EnterTitle touches them.
        /// </summary>
        public void Initialize(
            GameSettings settings,
            PhysicsSettings physics,
            PitchSettings pitch,
            SwingSettings swing,
            Camera camera)
        {
            _camera = camera;
            _settings = settings;
            _physics = physics;
            _swingSettings = swing;
            _pitchSettings = pitch;

            // Caps rendering at 60 frames per second.
            Application.targetFrameRate = 60;
            Material spriteMaterial = ResolveSpriteMaterial();

            SetupCamera();

            // One projection is shared by the field, pitcher, batter and ball, so they all map
            // world positions to the screen the same way.
            FieldProjection projection = new FieldProjection(settings);
            _pitchGenerator = new PitchGenerator(pitch, physics);

            CreateChild<FieldRenderer>("Field").Initialize(settings, physics, pitch, swing, projection, spriteMaterial);

            _pitcher = CreateChild<Pitcher>("Pitcher");
            _pitcher.Initialize(settings, projection, spriteMaterial);

            _batter = CreateChild<Batter>("Batter");
            _batter.Initialize(settings, projection, spriteMaterial);

            _ball = CreateChild<BallView>("Ball");
            _ball.Initialize(settings, projection, spriteMaterial);

            _hud = CreateChild<Hud>("Hud");
            _hud.Initialize(spriteMaterial, settings.Palette, settings.ReferenceWidth, settings.ReferenceHeight);

            _input = CreateChild<SwipeSwingInput>("SwipeInput");
            _input.Initialize(swing);

            _audio = CreateChild<RetroAudio>("Audio");
            _audio.Initialize();

            // Falls back to 0 when nothing has been saved yet.
            _bestScore = PlayerPrefs.GetInt(BestScoreKey, 0);

            EnterTitle();
        }

        /// <summary>
        /// Exactly one handler runs per frame; a state change made inside a handler is first
        /// dispatched on the next frame.
        /// </summary>
        private void Update()
        {
            switch (_state)
            {
                case GameState.Title:
                    UpdateTitle();
                    break;
                case GameState.Ready:
                    UpdateReady();
                    break;
                case GameState.Windup:
                    UpdateWindup();
                    break;
                case GameState.Pitch:
                    UpdatePitch();
                    break;
                case GameState.Flight:
                    UpdateFlight();
                    break;
                case GameState.Result:
                    UpdateResult();
                    break;
                case GameState.GameOver:
                    UpdateGameOver();
                    break;
            }
        }

        private float StateTime => Time.time - _stateStartTime;

        /// <summary>
        /// Also restarts StateTime when called with the current state.
        /// </summary>
        private void SetState(GameState state)
        {
            _state = state;
            _stateStartTime = Time.time;
        }

        private void EnterTitle()
        {
            SetState(GameState.Title);
            _ball.Hide();
            _pitcher.ResetPose();
            _batter.ResetStance();
            _input.SwingEnabled = false;
            _input.ClearPending();
            _hud.ShowTitle(_bestScore);
        }

        private void UpdateTitle()
        {
            if (_input.TryConsumeTap())
            {
                StartGame();
            }
        }

        /// <summary>
        /// Resets only the session counters; the best score carries over. Called from both the
        /// title and the game over screen.
        /// </summary>
        private void StartGame()
        {
            _homeRuns = 0;
            _outs = 0;
            _longestHomeRunFeet = 0f;
            _hud.ShowScore(_homeRuns, _outs, _settings.OutsPerGame);
            Emit("session_start", new JObject
            {
                ["level"] = FairnessLevel,
                ["outs_per_game"] = _settings.OutsPerGame,
                ["best_score"] = _bestScore,
            });
            EnterReady();
        }

        /// <summary>
        /// A new record needs strictly more home runs than the best, so tying it is not a record;
        /// the new best is saved to disk immediately.
        /// </summary>
        private void EnterGameOver()
        {
            bool newRecord = _homeRuns > _bestScore;
            if (newRecord)
            {
                _bestScore = _homeRuns;
                PlayerPrefs.SetInt(BestScoreKey, _bestScore);
                PlayerPrefs.Save();
            }

            SetState(GameState.GameOver);
            _ball.Hide();
            _input.SwingEnabled = false;
            _input.ClearPending();
            DerbyFinished?.Invoke(_homeRuns, _bestScore, _longestHomeRunFeet);
            Emit("session_over", new JObject
            {
                ["home_runs"] = _homeRuns,
                ["outs"] = _outs,
                ["longest_ft"] = Round(_longestHomeRunFeet, 0),
                ["best_score"] = _bestScore,
                ["new_record"] = newRecord,
                ["level"] = FairnessLevel,
            });

            // E.g. 7 home runs with a longest of 412.6 ft gives "7 HOME RUNS   LONGEST 413 FT";
            // with no home runs the longest stays 0 and is left off.
            string detail = _homeRuns + " HOME RUNS";
            if (_longestHomeRunFeet > 0f)
            {
                detail += "   LONGEST " + Mathf.RoundToInt(_longestHomeRunFeet) + " FT";
            }
            _hud.ShowMessage(
                "DERBY OVER",
                detail,
                newRecord ? "NEW RECORD!  TAP OR SPACE TO PLAY" : "TAP OR SPACE TO PLAY AGAIN",
                true);
        }

        /// <summary>
        /// For the first GameOverInputDelay seconds, pending input is thrown away every frame, so
        /// nothing queued in that window can restart the game.
        /// </summary>
        private void UpdateGameOver()
        {
            if (StateTime < GameOverInputDelay)
            {
                _input.ClearPending();
                return;
            }

            if (_input.TryConsumeTap())
            {
                StartGame();
            }
        }

        /// <summary>
        /// Between pitches the swing input stays disabled and its queue is cleared, so nothing from
        /// the last result carries into the next pitch.
        /// </summary>
        private void EnterReady()
        {
            SetState(GameState.Ready);
            _ball.Hide();
            _pitcher.ResetPose();
            _batter.ResetStance();
            _hud.ClearMessage();
            _hud.ClearPitchSpeed();
            _input.SwingEnabled = false;
            _input.ClearPending();
        }

        private void UpdateReady()
        {
            if (StateTime >= _settings.ReadyDelay)
            {
                StartWindup();
            }
        }

        /// <summary>
        /// The whole pitch path and its crossing are generated here, before release, and the swing
        /// flags are cleared for the new pitch.
        /// </summary>
        private void StartWindup()
        {
            _crossing = _pitchGenerator.Generate(_pitchPath);

            _hasSwing = false;
            _swingStarted = false;
            _releaseTime = Time.time + _settings.WindupDuration;
            _pitcher.BeginWindup(Time.time, _releaseTime);
            SetState(GameState.Windup);
            Emit("pitch_windup", new JObject { ["release_in_s"] = Round(_settings.WindupDuration, 2) });
        }

        /// <summary>
        /// At release the state becomes Pitch and input opens. The telemetry depends on
        /// FairnessLevel: level 2 adds speed only, level 1 or lower adds speed and crossing, and
        /// level 3 or higher adds neither.
        /// </summary>
        private void UpdateWindup()
        {
            if (Time.time >= _releaseTime)
            {
                SetState(GameState.Pitch);
                _input.ClearPending(); // a tap during the windup is not a swing
                _input.SwingEnabled = true;
                _audio.PlayPitch();
                _hud.ShowPitchSpeed(_pitchGenerator.LastSpeedMph);
                var data = new JObject { ["level"] = FairnessLevel };
                if (FairnessLevel <= 2)
                {
                    data["speed_mph"] = Round(_pitchGenerator.LastSpeedMph, 1);
                }
                if (FairnessLevel <= 1)
                {
                    foreach (var kv in CrossingTruth())
                    {
                        data[kv.Key] = kv.Value;
                    }
                }
                Emit("pitch_release", data);
            }
        }

        /// <summary>
        /// t is seconds since release. Each frame checks in order: swing start, swing command,
        /// resolution, take, and pitch end, and only then draws the ball.
        /// </summary>
        private void UpdatePitch()
        {
            float now = Time.time;
            float t = now - _releaseTime;

            // Each input is consumed once per pitch; further swing inputs stay queued until the
            // next ClearPending.
            if (!_swingStarted && _input.TryConsumeSwingStart())
            {
                _swingStarted = true;
                _batter.BeginSwing();
                _audio.PlaySwing();
            }

            if (!_hasSwing && _input.TryConsumeSwing(out SwingCommand command))
            {
                _hasSwing = true;
                _swing = command;
                _batSquareTime = command.LaunchTime + _swingSettings.ContactDelay;
            }

            // Absolute time the ball reaches the plate; e.g. release at 10.00 s and crossing 0.45
            // s later gives 10.45 s.
            float crossTime = _releaseTime + _crossing.Time;
            bool pitchEnded = t >= _pitchPath.Duration;

            // A swing resolves once both the crossing and the bat have come; if the path ends
            // first, or without crossing at all, the swing is resolved at pitch end rather than
            // waiting for a crossing time that never comes.
            if (_hasSwing && ((_crossing.Crossed && now >= Mathf.Max(crossTime, _batSquareTime)) || pitchEnded))
            {
                // Resolve at whichever comes later: the ball crossing the plate, or the bat arriving.
                ResolveSwing(crossTime);
                return;
            }

            // Once a swing has started, no take is called; after the pitch ends the ball stays
            // hidden until a swing command arrives and is resolved straight away.
            if (!_swingStarted && t >= _pitchPath.Duration + LateSwingGrace)
            {
                TakePitch();
                return;
            }

            if (pitchEnded)
            {
                _ball.Hide();
                return;
            }

            // Telemetry is sent every drawn frame; z_to_plate is the ball's z offset from the
            // contact plane.
            Vector3 ballPos = _pitchPath.Evaluate(t);
            _ball.ShowPitch(ballPos);
            Emit("ball", new JObject
            {
                ["t"] = Round(t, 3),
                ["x"] = Round(ballPos.x, 3),
                ["y"] = Round(ballPos.y, 3),
                ["z_to_plate"] = Round(ballPos.z - _pitchSettings.ContactPlaneZ, 3),
            });
        }

        /// <summary>
        /// The delay is crossing minus bat-square time, e.g. crossing at 10.45 s and bat square at
        /// 10.40 s gives 0.05. A miss adds an out and shows a strike while the ball keeps following
        /// the pitch. A contact simulates the flight into _hitPath and enters Flight with the stats
        /// shown but no headline.
        /// </summary>
        private void ResolveSwing(float crossTime)
        {
            _input.SwingEnabled = false;
            float batSquareDelay = crossTime - _batSquareTime; // >0: late ball, <0: early ball
            _contact = BatBallCollision.Resolve(
                _swing,
                batSquareDelay,
                _crossing.Position,
                _crossing.Velocity,
                _physics,
                _swingSettings);

            if (!_contact.MadeContact)
            {
                _outs++;
                _audio.PlayMiss();
                EmitResult("strike", true);
                ShowResult("STRIKE", MissDescription(_contact), BatSpeedText(), _settings.ResultDuration, true);
                return;
            }

            // InverseLerp maps collision efficiency from 0.08–0.21 onto 0–1, clamped; e.g. 0.145
            // passes 0.5 to PlayContact.
            _audio.PlayContact(Mathf.InverseLerp(0.08f, 0.21f, _contact.CollisionEfficiency));
            _flight = BallFlight.SimulateHit(
                _crossing.Position,
                _contact.ExitVelocity,
                _contact.SpinAxis,
                _contact.SpinRate,
                _contact.SprayAngle,
                _physics,
                _hitPath);

            // Fair balls play to the end of their path; fouls stop at MaxFoulFlightTime seconds of
            // path time, so a 4 s foul with the default 1.8 plays only 1.8 s.
            _flightDuration = _flight.IsFair
                ? _hitPath.Duration
                : Mathf.Min(_hitPath.Duration, _settings.MaxFoulFlightTime);
            _flightStartTime = Time.time;
            _hud.ClearPitchSpeed();
            _hud.ShowMessage(string.Empty, ContactStats(), BatSpeedText(), false);
            SetState(GameState.Flight);
        }

        /// <summary>
        /// A take adds no out and uses the shorter TakeResultDuration.
        /// </summary>
        private void TakePitch()
        {
            _input.SwingEnabled = false;
            _ball.Hide();
            EmitResult("take", false);
            ShowResult("TAKE", "NO SWING - NO OUT", string.Empty, _settings.TakeResultDuration, false);
        }

        /// <summary>
        /// Path time advances at FlightPlaybackSpeed times wall time, so a 5.2 s path at 1.3 plays
        /// in 4 s; the last frame is clamped to the path end before the flight finishes.
        /// </summary>
        private void UpdateFlight()
        {
            float playback = (Time.time - _flightStartTime) * _settings.FlightPlaybackSpeed;
            if (playback >= _flightDuration)
            {
                _ball.ShowHit(_hitPath.Evaluate(_flightDuration));
                FinishFlight();
                return;
            }
            _ball.ShowHit(_hitPath.Evaluate(playback));
        }

        /// <summary>
        /// Outcomes are checked in order: home run, then foul, off the wall, ground out and fly
        /// out. Every outcome except a home run adds an out, and the telemetry outcome follows the
        /// same order as the headline.
        /// </summary>
        private void FinishFlight()
        {
            if (_flight.IsHomeRun)
            {
                _homeRuns++;
                float distanceFeet = Units.MetersToFeet(_flight.Distance);
                _longestHomeRunFeet = Mathf.Max(_longestHomeRunFeet, distanceFeet);
                _audio.PlayHomeRun();
                EmitResult("home_run", true);
                ShowResult("HOME RUN!", DistanceStats(), BatSpeedText(), _settings.ResultDuration, false);
                return;
            }

            _outs++;
            _audio.PlayOut();
            EmitResult(
                !_flight.IsFair ? "foul" : _flight.HitWall ? "off_the_wall" :
                _contact.LaunchAngle < GroundBallLaunchAngle ? "ground_out" : "fly_out",
                true);
            if (!_flight.IsFair)
            {
                ShowResult("FOUL BALL", ContactStats(), BatSpeedText(), _settings.ResultDuration, false);
                return;
            }
            if (_flight.HitWall)
            {
                ShowResult("OFF THE WALL", DistanceStats(), BatSpeedText(), _settings.ResultDuration, false);
                return;
            }
            if (_contact.LaunchAngle < GroundBallLaunchAngle)
            {
                ShowResult("GROUND OUT", ContactStats(), BatSpeedText(), _settings.ResultDuration, false);
                return;
            }
            ShowResult("FLY OUT", DistanceStats(), BatSpeedText(), _settings.ResultDuration, false);
        }

        /// <summary>
        /// The score is redrawn here, so counters changed just before the call appear on the result
        /// screen.
        /// </summary>
        private void ShowResult(string headline, string detail, string footer, float duration, bool ballFollowsPitch)
        {
            _resultDuration = duration;
            _ballFollowsPitch = ballFollowsPitch;
            _hud.ClearPitchSpeed();
            _hud.ShowScore(_homeRuns, _outs, _settings.OutsPerGame);
            _hud.ShowMessage(headline, detail, footer, false);
            SetState(GameState.Result);
        }

        /// <summary>
        /// For strikes the ball replays the pitch path from the original release time. When the
        /// duration is up, the game ends if outs have reached OutsPerGame; with 10 outs per game,
        /// the tenth out's result leads to game over.
        /// </summary>
        private void UpdateResult()
        {
            if (_ballFollowsPitch)
            {
                float t = Time.time - _releaseTime;
                if (t < _pitchPath.Duration)
                {
                    _ball.ShowPitch(_pitchPath.Evaluate(t));
                }
                else
                {
                    _ball.Hide();
                }
            }

            if (StateTime < _resultDuration)
            {
                return;
            }

            if (_outs >= _settings.OutsPerGame)
            {
                EnterGameOver();
            }
            else
            {
                EnterReady();
            }
        }

        /// <summary>
        /// E.g. "100 MPH  28 DEG", with both values rounded to whole numbers.
        /// </summary>
        private string ContactStats()
        {
            int mph = Mathf.RoundToInt(Units.MetersPerSecondToMph(_contact.ExitSpeed));
            int angle = Mathf.RoundToInt(_contact.LaunchAngle);
            return mph + " MPH  " + angle + " DEG";
        }

        private string BatSpeedText()
        {
            int batSpeed = Mathf.RoundToInt(Units.MetersPerSecondToMph(_swing.BatSpeed));
            return "BAT SPEED " + batSpeed + " MPH";
        }

        /// <summary>
        /// Prefixes the distance, e.g. "412 FT  100 MPH  28 DEG".
        /// </summary>
        private string DistanceStats()
        {
            int feet = Mathf.RoundToInt(Units.MetersToFeet(_flight.Distance));
            return feet + " FT  " + ContactStats();
        }

        /// <summary>
        /// Uses the absolute timing error, so early and late misses both show a positive number of
        /// milliseconds.
        /// </summary>
        private static string MissDescription(ContactResult contact)
        {
            int timingMs = Mathf.RoundToInt(Mathf.Abs(contact.TimingErrorMs));
            switch (contact.Miss)
            {
                case MissReason.TooEarly:
                    return "TOO EARLY " + timingMs + " MS";
                case MissReason.TooLate:
                    return "TOO LATE " + timingMs + " MS";
                case MissReason.OffEndOfBat:
                    return "OFF THE END OF THE BAT";
                case MissReason.SwungUnder:
                    return "SWUNG UNDER IT";
                case MissReason.SwungOver:
                    return "SWUNG OVER IT";
                default:
                    return "SWING AND MISS";
            }
        }

        /// <summary>
        /// Uses the assigned material if there is one, otherwise a new unlit URP sprite material.
        /// If that shader is missing it logs a warning and returns null, which is what the views
        /// then receive.
        /// </summary>
        private Material ResolveSpriteMaterial()
        {
            if (_settings.SpriteMaterial != null)
            {
                return _settings.SpriteMaterial;
            }

            Shader shader = Shader.Find(UnlitSpriteShader);
            if (shader == null)
            {
                Debug.LogWarning("Unlit sprite shader not found. Sprites will use the default material.");
                return null;
            }
            return new Material(shader);
        }

        /// <summary>
        /// Creates a child camera when none was given and adds an AudioListener if missing. The
        /// orthographic size is half the reference height, e.g. 90 for 180, and with one asset
        /// pixel per unit one world unit is one reference pixel. The camera sits 10 units behind
        /// the controller on z.
        /// </summary>
        private void SetupCamera()
        {
            Camera cam = _camera;
            if (cam == null)
            {
                GameObject camObject = new GameObject("Pixel Baseball Derby Camera");
                camObject.transform.SetParent(transform, false);
                cam = camObject.AddComponent<Camera>();
            }

            if (cam.GetComponent<AudioListener>() == null)
            {
                cam.gameObject.AddComponent<AudioListener>();
            }

            cam.orthographic = true;
            cam.orthographicSize = _settings.ReferenceHeight * 0.5f;
            cam.transform.position = transform.position + new Vector3(0f, 0f, -10f);
            cam.transform.rotation = Quaternion.identity;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = (Color)_settings.Palette.Background;

            PixelPerfectCamera pixelPerfect = cam.GetComponent<PixelPerfectCamera>();
            if (pixelPerfect == null)
            {
                pixelPerfect = cam.gameObject.AddComponent<PixelPerfectCamera>();
            }
            pixelPerfect.assetsPPU = 1;
            pixelPerfect.refResolutionX = _settings.ReferenceWidth;
            pixelPerfect.refResolutionY = _settings.ReferenceHeight;
            pixelPerfect.gridSnapping = PixelPerfectCamera.GridSnapping.PixelSnapping;
            pixelPerfect.cropFrame = PixelPerfectCamera.CropFrame.None;
        }

        /// <summary>
        /// With worldPositionStays false the child takes the controller's position at zero local
        /// offset; the new component is returned.
        /// </summary>
        private T CreateChild<T>(string objectName) where T : Component
        {
            GameObject child = new GameObject(objectName);
            child.transform.SetParent(transform, false);
            return child.AddComponent<T>();
        }
    }
}
