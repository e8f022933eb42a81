/*
 * Holds swing tuning as serialized fields bounded by inspector ranges and exposes them through
 * read-only properties. Some properties convert units as they are read: milliseconds become
 * seconds, mph becomes m/s, inches become meters, and the contact angle goes from degrees to
 * radians. The other fields pass through unchanged, so the attack-angle values stay in degrees.
 * The field initializers are also the values GameBootstrap falls back on when the asset is not
 * found.
 */
using UnityEngine;

namespace PixelBaseballDerby.Gameplay
{
    /// <summary>
    /// Swing tuning: a horizontal swipe starts the swing, its peak speed sets bat
    /// speed and its angle adjusts the attack angle. Space swings from the keyboard,
    /// with Up/W or Down/S tilting the swing.
    /// </summary>
    [CreateAssetMenu(fileName = "SwingSettings", menuName = "Pixel Baseball Derby/Swing Settings")]
    public sealed class SwingSettings : ScriptableObject
    {
        /// <summary>
        /// This field has no initializer, so the default is 0 ms, which is the swipe-is-contact
        /// case.
        /// </summary>
        [Tooltip("Milliseconds from the swipe to bat-ball contact. 0 = the swipe is the moment of contact.")]
        [SerializeField] [Range(0f, 200f)] private float _contactDelayMs;

        [Header("Swipe (distances in screen heights)")]
        [Tooltip("Horizontal finger travel that starts the swing.")]
        [SerializeField] [Range(0.02f, 0.5f)] private float _triggerDistance = 0.06f;
        [Tooltip("Seconds after the swing starts during which the swipe's peak speed is measured.")]
        [SerializeField] [Range(0.02f, 0.2f)] private float _powerMeasureTime = 0.06f;
        [Tooltip("Peak swipe speed (screen heights per second) that gives the slowest bat speed.")]
        [SerializeField] [Min(0f)] private float _minSwipeSpeed = 1f;
        [Tooltip("Peak swipe speed (screen heights per second) that gives the fastest bat speed.")]
        [SerializeField] [Min(0.1f)] private float _maxSwipeSpeed = 5f;
        [Tooltip("A touch that moves less than this counts as a tap.")]
        [SerializeField] [Range(0.005f, 0.2f)] private float _tapMaxDistance = 0.03f;
        [Tooltip("Subtracted from the swipe time to cancel touch-screen latency. Tune on device.")]
        [SerializeField] [Range(0f, 150f)] private float _inputLatencyMs = 50f;

        [Header("Keyboard (PLATFORM COPY: Space swings, Up/W or Down/S held tilts the swing)")]
        [Tooltip("Swing power (0-1) for a Space-bar swing. A key has no speed, so this is fixed. Below 1, a perfect fast swipe still has an edge.")]
        [SerializeField] [Range(0f, 1f)] private float _keySwingPower = 0.9f;
        [Tooltip("Attack-angle change, in degrees, while Up/W (uppercut) or Down/S (chop) is held during a Space swing.")]
        [SerializeField] [Range(0f, 30f)] private float _keyAttackAdjust = 8f;
        [Tooltip("Subtracted from the key-press time to cancel keyboard latency (lower than touch).")]
        [SerializeField] [Range(0f, 150f)] private float _keyInputLatencyMs = 20f;

        [Header("Bat Speed (mph at the sweet spot)")]
        [SerializeField] [Min(1f)] private float _minBatSpeedMph = 55f;
        [SerializeField] [Min(1f)] private float _maxBatSpeedMph = 85f;

        [Header("Swing Mechanics")]
        [Tooltip("Distance from the batter's rotation axis to the sweet spot, in meters.")]
        [SerializeField] [Min(0.1f)] private float _pivotRadius = 0.9f;

        [Header("Timing")]
        [Tooltip("1 = real-world timing windows. Higher values widen the windows for touch play.")]
        [SerializeField] [Min(1f)] private float _timingForgiveness = 3f;
        [Tooltip("Largest bat angle (degrees from square) that still meets the ball.")]
        [SerializeField] [Range(45f, 89f)] private float _maxContactAngle = 75f;

        [Header("Attack Angle (degrees, positive = uppercut)")]
        [SerializeField] private float _baseAttackAngle = 8f;
        [Tooltip("Degrees of attack angle per degree of swipe angle above horizontal.")]
        [SerializeField] [Range(0f, 1f)] private float _swipeAngleInfluence = 0.25f;
        [SerializeField] [Range(0f, 30f)] private float _maxAttackAdjust = 12f;
        [Tooltip("Early contact meets the bat later in its upswing. Degrees per millisecond early.")]
        [SerializeField] private float _attackAnglePerMsEarly = 0.08f;

        [Header("Hitting Zone (meters)")]
        [Tooltip("X of the sweet spot when the bat is square over the plate.")]
        [SerializeField] private float _sweetSpotX = 0.03f;
        [Tooltip("How far past the sweet spot the bat tip reaches.")]
        [SerializeField] [Min(0f)] private float _tipMargin = 0.17f;
        [Tooltip("Height of the batter's power zone (about belt high).")]
        [SerializeField] private float _powerZoneHeight = 0.8f;
        [Tooltip("Ball center above bat center for a pitch right in the power zone, in inches.")]
        [SerializeField] private float _idealUndercutInches = 0.65f;
        [Tooltip("Extra undercut per unit of pitch height above the power zone.")]
        [SerializeField] [Range(0f, 1f)] private float _undercutPerHeight = 0.1f;

        public float TriggerDistance => _triggerDistance;
        public float PowerMeasureTime => _powerMeasureTime;
        public float MinSwipeSpeed => _minSwipeSpeed;
        public float MaxSwipeSpeed => _maxSwipeSpeed;
        public float TapMaxDistance => _tapMaxDistance;
        /// <summary>
        /// Multiplying by 0.001 turns milliseconds into seconds, so the default of 50 ms becomes
        /// 0.05 s.
        /// </summary>
        public float InputLatency => _inputLatencyMs * 0.001f;
        public float KeySwingPower => _keySwingPower;
        public float KeyAttackAdjust => _keyAttackAdjust;
        /// <summary>
        /// The default keyboard latency of 20 ms becomes 0.02 s.
        /// </summary>
        public float KeyInputLatency => _keyInputLatencyMs * 0.001f;
        /// <summary>
        /// At the defaults, 55 mph × 0.44704 ≈ 24.6 m/s, and the 85 mph maximum gives about 38.0
        /// m/s.
        /// </summary>
        public float MinBatSpeed => _minBatSpeedMph * Units.MphToMetersPerSecond;
        public float MaxBatSpeed => _maxBatSpeedMph * Units.MphToMetersPerSecond;
        public float PivotRadius => _pivotRadius;
        public float ContactDelay => _contactDelayMs * 0.001f;
        public float TimingForgiveness => _timingForgiveness;
        /// <summary>
        /// The default of 75 degrees becomes about 1.309 radians. It is the only angle here
        /// converted to radians.
        /// </summary>
        public float MaxContactAngle => _maxContactAngle * Mathf.Deg2Rad;
        public float BaseAttackAngle => _baseAttackAngle;
        public float SwipeAngleInfluence => _swipeAngleInfluence;
        public float MaxAttackAdjust => _maxAttackAdjust;
        public float AttackAnglePerMsEarly => _attackAnglePerMsEarly;
        public float SweetSpotX => _sweetSpotX;
        public float TipMargin => _tipMargin;
        public float PowerZoneHeight => _powerZoneHeight;
        /// <summary>
        /// The default of 0.65 in × 0.0254 = 0.01651 m.
        /// </summary>
        public float IdealUndercut => _idealUndercutInches * Units.InchesToMeters;
        public float UndercutPerHeight => _undercutPerHeight;
    }
}
