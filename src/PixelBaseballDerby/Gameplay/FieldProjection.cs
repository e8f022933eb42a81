/*
 * Converts world points in meters to screen coordinates through a tilted perspective camera, and
 * converts screen points back onto the ground plane. FieldRenderer uses FieldPainter with that
 * projection to build the field sprite once. PhysicsSettings holds the ball, air, bat, ballpark
 * and simulation tuning in inspector units and exposes them in meters and seconds, including a
 * fence distance for any spray angle. PitchGenerator picks a speed and a clamped random target
 * from PitchSettings, then calls BallFlight.SimulatePitch repeatedly, moving the aim until the
 * pitch reaches the target, and returns a PitchCrossing. HitFlight carries the outcome of one
 * batted ball.
 */
using UnityEngine;

namespace PixelBaseballDerby.Gameplay
{
    public sealed class FieldProjection
    {
        /// <summary>
        /// The camera sits at (0, _height, -_distance) and looks along +z, rotated about the x axis
        /// by the tilt. ToScreen and TryGroundPoint both rely on these cached values, so they stay
        /// exact inverses on the ground plane.
        /// </summary>
        private readonly float _distance;
        private readonly float _height;
        private readonly float _sinTilt;
        private readonly float _cosTilt;
        private readonly float _focalLength;
        private readonly float _offsetY;
        /// <summary>
        /// Sine and cosine of the tilt are computed once here because TryGroundPoint runs for every
        /// pixel of the painted field.
        /// </summary>
        public FieldProjection(Core.GameSettings settings)
        {
            _distance = settings.CameraDistance;
            _height = settings.CameraHeight;
            float radians = settings.CameraTilt * Mathf.Deg2Rad;
            _sinTilt = Mathf.Sin(radians);
            _cosTilt = Mathf.Cos(radians);
            _focalLength = settings.FocalLength;
            _offsetY = settings.ScreenOffsetY;
        }

        /// <summary>
        /// Uses the same depth formula as ToScreen, floored at 0.25 m so points at or behind the
        /// camera never divide by zero or flip sign.
        /// </summary>
        public float Depth(Vector3 point)
        {
            float alongView = point.z + _distance;
            float above = point.y - _height;
            return Mathf.Max(0.25f, alongView * _cosTilt - above * _sinTilt);
        }

        /// <summary>
        /// Moves the point into the camera frame, rotates it by the tilt to get depth and height,
        /// then divides by depth. X needs no rotation because the tilt is about the x axis. Example
        /// with tilt 0, distance 10, height 2, focal 100 and offset 0: the point (1, 0, 0) gives
        /// depth 10 and height -2, so the screen point is (10, -20).
        /// </summary>
        public Vector2 ToScreen(Vector3 point)
        {
            float alongView = point.z + _distance;
            float above = point.y - _height;
            float depth = Mathf.Max(0.25f, alongView * _cosTilt - above * _sinTilt);
            float height = alongView * _sinTilt + above * _cosTilt;
            return new Vector2(_focalLength * point.x / depth, _focalLength * height / depth + _offsetY);
        }

        /// <summary>
        /// Inverts ToScreen for y = 0 by solving sy = (A sin - H cos) / (A cos + H sin) for the
        /// along-view distance A. A denominator near zero or below means the ray points at or above
        /// the horizon. Tracing the example back: sy = -0.2, denominator 0.2, A = 10, depth 10,
        /// giving ground (1, 0, 0).
        /// </summary>
        public bool TryGroundPoint(Vector2 screen, out Vector3 ground)
        {
            float sy = (screen.y - _offsetY) / _focalLength;
            float denominator = _sinTilt - sy * _cosTilt;
            if (denominator <= 1e-5f)
            {
                ground = Vector3.zero;
                return false;
            }

            float alongView = _height * (_cosTilt + sy * _sinTilt) / denominator;
            float depth = alongView * _cosTilt + _height * _sinTilt;
            ground = new Vector3(screen.x * depth / _focalLength, 0f, alongView - _distance);
            // A ground point behind the camera still fills ground but reports false.
            return alongView > 0f;
        }
    }
    /// <summary>
    /// Paints the whole field once during Initialize and shows it as a sprite on this object.
    /// </summary>
    public sealed class FieldRenderer : MonoBehaviour
    {
        public void Initialize(Core.GameSettings settings, PhysicsSettings physics, PitchSettings pitch,
            SwingSettings swing, FieldProjection projection, Material material)
        {
            FieldPainter painter = new FieldPainter(settings, physics, projection);
            Color32[] pixels = painter.Paint(pitch, swing);

            SpriteRenderer sprite = gameObject.AddComponent<SpriteRenderer>();
            // A pivot of (0.5, 0.5) puts the center of the 512 x 288 image at the object's origin.
            sprite.sprite = PixelBaseballDerby.Core.PixelArt.FromPixels(pixels,
                FieldPainter.Width, FieldPainter.Height, new Vector2(0.5f, 0.5f));
            sprite.sortingOrder = 0;
            // With a null material, the SpriteRenderer keeps its default material.
            if (material != null) sprite.sharedMaterial = material;
            transform.localPosition = Vector3.zero;
        }
    }
    /// <summary>
    /// Result of one fly ball. Spray angle is measured from straight-away center field,
    /// positive toward right field, like the batter's box angle on a field diagram.
    /// </summary>
    public readonly struct HitFlight
    {
        public HitFlight(bool isFair, bool isHomeRun, bool hitWall, float distance, float maxHeight, float hangTime)
        {
            IsFair = isFair;
            IsHomeRun = isHomeRun;
            HitWall = hitWall;
            Distance = distance;
            MaxHeight = maxHeight;
            HangTime = hangTime;
        }

        public bool IsFair { get; }
        public bool IsHomeRun { get; }
        public bool HitWall { get; }

        /// <summary>Horizontal distance from home plate, in meters.</summary>
        public float Distance { get; }

        public float MaxHeight { get; }
        public float HangTime { get; }
    }
    /// <summary>
    /// Inspector values use inches, feet and rpm-like units. The properties below convert to
    /// meters, while FoulLineAngle stays in degrees.
    /// </summary>
    [CreateAssetMenu(fileName = "PhysicsSettings", menuName = "Pixel Baseball Derby/Physics Settings")]
    public sealed class PhysicsSettings : ScriptableObject
    {
        [Header("Baseball")]
        [SerializeField, Min(0.01f)] private float _ballMassKg = 0.145f;
        [SerializeField, Min(1f)] private float _ballCircumferenceInches = 9.125f;

        [Header("Air")]
        [Tooltip("kg/m^3. Sea level at about 21 C. Lower values model high-altitude parks.")]
        [SerializeField, Min(0.1f)] private float _airDensity = 1.194f;
        [SerializeField, Min(0f)] private float _dragCoefficient = 0.35f;
        [SerializeField, Min(0f)] private float _gravity = 9.81f;
        [Tooltip("Seconds for the ball's spin to decay to about 37% of its starting value.")]
        [SerializeField, Min(0.1f)] private float _spinDecaySeconds = 25f;

        [Header("Bat-Ball Collision")]
        [SerializeField, Min(1f)] private float _barrelDiameterInches = 2.6f;
        [Tooltip("Collision efficiency (q) at the sweet spot. exitSpeed = q * pitchSpeed + (1 + q) * batSpeed.")]
        [SerializeField, Range(0f, 0.5f)] private float _sweetSpotEfficiency = 0.21f;
        [Tooltip("Collision efficiency far from the sweet spot (near the handle or the tip).")]
        [SerializeField, Range(0f, 0.5f)] private float _offSweetSpotEfficiency = 0.08f;
        [Tooltip("How quickly efficiency falls off away from the sweet spot.")]
        [SerializeField, Min(0.1f)] private float _sweetSpotWidthInches = 4.5f;
        [Tooltip("Fraction of ideal rolling friction reached during contact. Controls backspin and launch angle.")]
        [SerializeField, Range(0f, 1f)] private float _gripEfficiency = 0.6f;

        [Header("Ballpark (feet)")]
        [SerializeField] private float _leftFieldFeet = 330f;
        [SerializeField] private float _leftCenterFeet = 375f;
        [SerializeField] private float _centerFieldFeet = 400f;
        [SerializeField] private float _rightCenterFeet = 375f;
        [SerializeField] private float _rightFieldFeet = 330f;
        [SerializeField, Min(0f)] private float _fenceHeightFeet = 10f;
        [Tooltip("Spray angle of the foul lines from straight-away center field.")]
        [SerializeField, Range(30f, 60f)] private float _foulLineAngle = 45f;

        [Header("Simulation")]
        [Tooltip("Integration time step in seconds.")]
        [SerializeField, Range(0.0005f, 0.01f)] private float _simulationStep = 0.002f;
        [Tooltip("Seconds between stored trajectory points used for drawing.")]
        [SerializeField, Range(0.002f, 0.05f)] private float _recordInterval = 0.01f;
        [SerializeField, Min(1f)] private float _maxFlightTime = 12f;

        public float BallMass => _ballMassKg;
        /// <summary>
        /// A 9.125 in circumference is 0.2318 m, divided by 2π, giving a radius of about 0.0369 m.
        /// The cross-section BallArea is then about 0.00428 m².
        /// </summary>
        public float BallRadius => _ballCircumferenceInches * 0.0254f / (2f * Mathf.PI);
        public float BallArea => Mathf.PI * BallRadius * BallRadius;
        public float AirDensity => _airDensity;
        public float DragCoefficient => _dragCoefficient;
        public float Gravity => _gravity;
        public float SpinDecaySeconds => _spinDecaySeconds;
        /// <summary>
        /// A 2.6 in barrel diameter gives a radius of 0.033 m.
        /// </summary>
        public float BarrelRadius => _barrelDiameterInches * 0.5f * 0.0254f;
        public float GripEfficiency => _gripEfficiency;
        /// <summary>
        /// 10 ft becomes 3.048 m.
        /// </summary>
        public float FenceHeight => _fenceHeightFeet * 0.3048f;
        public float FoulLineAngle => _foulLineAngle;
        public float SimulationStep => _simulationStep;
        public float RecordInterval => _recordInterval;
        public float MaxFlightTime => _maxFlightTime;

        /// <summary>
        /// Gaussian falloff of collision efficiency with distance from the sweet spot in meters,
        /// symmetric for negative offsets. Example: an offset of 4.5 in (0.1143 m) gives a
        /// centeredness of exp(-1) ≈ 0.368, so q = 0.08 + 0.13 × 0.368 ≈ 0.128.
        /// </summary>
        public float CollisionEfficiency(float offsetFromSweetSpot)
        {
            float width = _sweetSpotWidthInches * 0.0254f;
            float centeredness = Mathf.Exp(-(offsetFromSweetSpot * offsetFromSweetSpot) / (width * width));
            return Mathf.Lerp(_offSweetSpotEfficiency, _sweetSpotEfficiency, centeredness);
        }

        /// <summary>Distance to the outfield wall in the direction of a spray angle.</summary>
        public float FenceDistance(float sprayAngle)
        {
            // Five spokes: left field, left-center, center, right-center, right field.
            float clamped = Mathf.Clamp(sprayAngle / _foulLineAngle, -1f, 1f);
            // Maps the spray angle in degrees onto 0..4, one unit per spoke, from left field at 0
            // to right field at 4. Angles past the foul lines clamp to the pole distance.
            float spoke = (clamped + 1f) * 2f;
            // The cap at 3 lets exactly +FoulLineAngle land on index 3 with blend 1, which is
            // right field, without reading past FenceFeet(4).
            int index = Mathf.Min((int)spoke, 3);
            float blend = spoke - index;
            // Smoothstep easing gives each spoke a rounded corner instead of a sharp kink. Example
            // at 45° foul lines: an angle of 11.25° gives spoke 2.5, index 2 and blend 0.5, so the
            // distance is 387.5 ft, about 118.1 m.
            blend = blend * blend * (3f - 2f * blend);
            return Mathf.Lerp(FenceFeet(index), FenceFeet(index + 1), blend) * 0.3048f;
        }

        private float FenceFeet(int index)
        {
            switch (index)
            {
                case 0: return _leftFieldFeet;
                case 1: return _leftCenterFeet;
                case 2: return _centerFieldFeet;
                case 3: return _rightCenterFeet;
                // Index 4 and anything outside 0..3 fall through to right field.
                default: return _rightFieldFeet;
            }
        }
    }
    /// <summary>
    /// Produced by BallFlight.SimulatePitch. Aim only uses Position when Crossed is true.
    /// </summary>
    public readonly struct PitchCrossing
    {
        public PitchCrossing(bool crossed, float time, Vector3 position, Vector3 velocity)
        {
            Crossed = crossed;
            Time = time;
            Position = position;
            Velocity = velocity;
        }

        public bool Crossed { get; }
        public float Time { get; }
        public Vector3 Position { get; }
        public Vector3 Velocity { get; }
    }
    /// <summary>Chooses a pitch location and speed, then aims it through drag and lift to cross home plate.</summary>
    public sealed class PitchGenerator
    {
        private readonly PitchSettings _pitch;
        private readonly PhysicsSettings _physics;
        public PitchGenerator(PitchSettings pitch, PhysicsSettings physics)
        {
            _pitch = pitch;
            _physics = physics;
        }

        /// <summary>
        /// Set by Generate only, so a direct call to Aim leaves the previous value.
        /// </summary>
        public float LastSpeedMph { get; private set; }

        public PitchCrossing Generate(Trajectory path)
        {
            LastSpeedMph = Random.Range(_pitch.MinSpeedMph, _pitch.MaxSpeedMph);
            // Miles per hour to meters per second, so 60 mph becomes about 26.8 m/s.
            float speed = LastSpeedMph * 0.44704f;

            Vector2 center = _pitch.TargetCenter;
            Vector2 spread = _pitch.TargetSpread;
            // Each axis is the center plus a normal sample scaled by its spread, then clamped.
            // Misses beyond the bounds pile up on the edges instead of being redrawn.
            Vector2 target = new Vector2(
                Mathf.Clamp(center.x + Gaussian() * spread.x, _pitch.TargetMin.x, _pitch.TargetMax.x),
                Mathf.Clamp(center.y + Gaussian() * spread.y, _pitch.TargetMin.y, _pitch.TargetMax.y));

            return Aim(target, speed, path);
        }

        /// <summary>
        /// Launches a pitch toward a crossing point, then corrects for drag and lift. Pitches drop under
        /// gravity, so aiming at the target directly would cross low.
        /// </summary>
        public PitchCrossing Aim(Vector2 target, float speed, Trajectory path)
        {
            Vector3 release = _pitch.ReleasePoint;
            Vector3 aim = new Vector3(target.x, target.y, _pitch.ContactPlaneZ);

            // The first guess ignores drag and lift, using straight-line time and free-fall drop.
            // Example with the default release, a target of (0, 0.8) and 26.8 m/s: the distance is
            // about 16.4 m, the time about 0.61 s, and the drop about 1.84 m, so the first aim
            // height is about 2.64 m.
            float flightTime = Vector3.Distance(release, aim) / speed;
            float drop = 0.5f * _physics.Gravity * flightTime * flightTime;
            aim.y += drop;

            PitchCrossing result = default;
            // Every iteration re-simulates from the release point. The result from the last
            // iteration is returned even if it has not fully converged.
            for (int i = 0; i < _pitch.AimIterations; i++)
            {
                Vector3 velocity = (aim - release).normalized * speed;
                result = BallFlight.SimulatePitch(release, velocity, _pitch.BackspinRadiansPerSecond,
                    _pitch.ContactPlaneZ, _pitch.EndPlaneZ, _physics, path);

                if (result.Crossed)
                {
                    // Shift the aim point by how far this pitch landed off target, and repeat.
                    aim.x += target.x - result.Position.x;
                    aim.y += target.y - result.Position.y;
                }
                else
                {
                    // Pitch never reached the plane: just raise the aim point.
                    aim.y += drop;
                }
            }

            // After all iterations, a pitch that never crossed is still returned, with Crossed
            // false.
            if (!result.Crossed)
            {
                Debug.LogWarning("Pitch could not be aimed to cross the plate. Check PitchSettings.");
            }

            return result;
        }

        // Box-Muller transform for a normally distributed pitch location.
        private static float Gaussian()
        {
            // Flooring u1 keeps Log away from zero, which caps the sample at about ±5.26. The draw
            // uses UnityEngine.Random's shared state.
            float u1 = Mathf.Max(1e-6f, Random.value);
            float u2 = Random.value;
            return Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Cos(2f * Mathf.PI * u2);
        }
    }
    [CreateAssetMenu(fileName = "PitchSettings", menuName = "Pixel Baseball Derby/Pitch Settings")]
    public sealed class PitchSettings : ScriptableObject
    {
        [Header("Speed")]
        [SerializeField, Min(1f)] private float _minSpeedMph = 52f;
        [SerializeField, Min(1f)] private float _maxSpeedMph = 62f;
        [SerializeField, Min(0f)] private float _backspinRpm = 1700f;

        [Header("Release")]
        [Tooltip("Right-handed pitcher release point (about 5.5 ft in front of the rubber).")]
        [SerializeField] private Vector3 _releasePoint = new Vector3(-0.45f, 1.8f, 16.9f);

        [Header("Location at the Plate")]
        [Tooltip("Z of the plane where bat meets ball, slightly in front of the plate.")]
        [SerializeField] private float _contactPlaneZ = 0.5f;
        [Tooltip("Where the ball path ends if nobody hits it (catcher's mitt).")]
        [SerializeField] private float _endPlaneZ = -1f;
        [Tooltip("Average pitch location (X, height).")]
        [SerializeField] private Vector2 _targetCenter = new Vector2(0f, 0.8f);
        [Tooltip("Standard deviation of pitch location (X, height).")]
        [SerializeField] private Vector2 _targetSpread = new Vector2(0.08f, 0.09f);
        /// <summary>
        /// TargetMin and TargetMax are the clamp bounds applied in Generate after the random
        /// spread.
        /// </summary>
        [SerializeField] private Vector2 _targetMin = new Vector2(-0.3f, 0.45f);
        [SerializeField] private Vector2 _targetMax = new Vector2(0.3f, 1.15f);
        [Tooltip("Iterations used to aim the pitch through drag and lift.")]
        [SerializeField, Range(1, 10)] private int _aimIterations = 5;

        public float MinSpeedMph => _minSpeedMph;
        public float MaxSpeedMph => _maxSpeedMph;
        /// <summary>
        /// Rpm to radians per second, so 1700 rpm becomes about 178 rad/s.
        /// </summary>
        public float BackspinRadiansPerSecond => _backspinRpm * (2f * Mathf.PI / 60f);
        public Vector3 ReleasePoint => _releasePoint;
        public float ContactPlaneZ => _contactPlaneZ;
        public float EndPlaneZ => _endPlaneZ;
        public Vector2 TargetCenter => _targetCenter;
        public Vector2 TargetSpread => _targetSpread;
        public Vector2 TargetMin => _targetMin;
        public Vector2 TargetMax => _targetMax;
        public int AimIterations => _aimIterations;
    }
}
