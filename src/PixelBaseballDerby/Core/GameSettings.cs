/*
 * Holds every tunable value for the derby as an editable ScriptableObject asset: private
 * serialized fields with Inspector limits, each exposed through a read-only property.
 * GameController reads rules, pacing and rendering values from it and passes it on to the field
 * projection and views, which use the camera, ballpark, position and ball display groups.
 */
using PixelBaseballDerby.Gameplay;
using UnityEngine;

namespace PixelBaseballDerby.Core
{
    /// <summary>
    /// Single source of truth for all tunable game values.
    /// </summary>
    [CreateAssetMenu(fileName = "GameSettings", menuName = "Pixel Baseball Derby/Game Settings")]
    public sealed class GameSettings : ScriptableObject
    {
        /// <summary>
        /// GameController compares outs with &gt;= after each result screen, so the derby ends on
        /// the result that brings outs to this value; takes add no out.
        /// </summary>
        [Header("Rules")]
        [Tooltip("Every swing that is not a home run is an out. The derby ends at this many outs.")]
        [SerializeField, Min(1)] private int _outsPerGame = 10;

        /// <summary>
        /// The Min and Range attributes only limit values entered in the Inspector. ReadyDelay is
        /// the pause before the windup, WindupDuration the time until release, and the two result
        /// durations are for swings and takes.
        /// </summary>
        [Header("Pacing (seconds)")]
        [SerializeField, Min(0f)] private float _readyDelay = 0.8f;
        [SerializeField, Min(0.1f)] private float _windupDuration = 0.9f;
        [SerializeField, Min(0.1f)] private float _resultDuration = 2.2f;
        [SerializeField, Min(0.1f)] private float _takeResultDuration = 0.9f;
        [Tooltip("Ball flight playback speed. 1 = real time.")]
        [SerializeField, Min(0.1f)] private float _flightPlaybackSpeed = 1.3f;
        /// <summary>
        /// Counted in path time, not screen time: at a playback speed of 1.3, a capped 1.8 s foul
        /// plays in about 1.38 s.
        /// </summary>
        [Tooltip("Foul balls stop being followed after this many seconds of flight.")]
        [SerializeField, Min(0.1f)] private float _maxFoulFlightTime = 1.8f;

        [Header("Rendering")]
        [Tooltip("Unlit sprite material. Assigned automatically by the editor settings creator.")]
        [SerializeField] private Material _spriteMaterial;

        /// <summary>
        /// The camera's orthographic size and the pixel-perfect reference resolution are both taken
        /// from these values.
        /// </summary>
        [SerializeField, Min(16)] private int _referenceWidth = 320;
        [SerializeField, Min(16)] private int _referenceHeight = 180;
        [SerializeField] private RetroPalette _palette = new RetroPalette();

        [Header("Camera View (behind home plate)")]
        [Tooltip("Meters behind the back tip of home plate.")]
        [SerializeField] private float _cameraDistance = 7.0f;
        [Tooltip("Meters above the ground.")]
        [SerializeField] private float _cameraHeight = 3.5f;
        [Tooltip("Degrees the camera looks down.")]
        [SerializeField] private float _cameraTilt = 8.0f;
        [Tooltip("Projection scale in screen pixels.")]
        [SerializeField] private float _focalLength = 180f;
        [Tooltip("Vertical screen offset in pixels.")]
        [SerializeField] private float _screenOffsetY = -20f;

        [Header("Ballpark Display")]
        [Tooltip("The outfield wall is drawn this many times taller than the real fence so it is readable. Visual only.")]
        [SerializeField, Range(1f, 5f)] private float _wallDisplayScale = 2.5f;
        [Tooltip("Screen pixels per batter art pixel.")]
        [SerializeField, Range(1, 4)] private int _batterArtScale = 2;

        [Header("Field Positions (meters)")]
        [Tooltip("Where the right-handed batter stands. X is toward first base, Z is toward center field.")]
        [SerializeField] private Vector3 _batterPosition = new Vector3(-0.85f, 0f, 0.2f);
        [SerializeField] private float _moundDistance = 18.44f;
        [SerializeField] private float _moundHeight = 0.25f;

        [Header("Ball Display (pixels)")]
        [Tooltip("Ball diameter when a pitch reaches the plate.")]
        [SerializeField, Range(1, 8)] private int _pitchBallMaxDiameter = 5;
        [Tooltip("How quickly a pitched ball shrinks with distance from the camera.")]
        [SerializeField] private float _pitchBallPerspectiveExponent = 0.9f;
        [Tooltip("Ball diameter right after contact.")]
        [SerializeField, Range(1, 8)] private int _hitBallMaxDiameter = 5;
        [Tooltip("Distance from home plate (meters) where a hit ball reaches its smallest size.")]
        [SerializeField, Min(1f)] private float _hitBallShrinkDistance = 150f;
        [SerializeField] private float _hitBallShrinkExponent = 0.75f;

        /// <summary>
        /// Only getters are exposed, so values change only through the serialized asset.
        /// </summary>
        public int OutsPerGame => _outsPerGame;
        public float ReadyDelay => _readyDelay;
        public float WindupDuration => _windupDuration;
        public float ResultDuration => _resultDuration;
        public float TakeResultDuration => _takeResultDuration;
        public float FlightPlaybackSpeed => _flightPlaybackSpeed;
        public float MaxFoulFlightTime => _maxFoulFlightTime;
        public Material SpriteMaterial => _spriteMaterial;
        public int ReferenceWidth => _referenceWidth;
        public int ReferenceHeight => _referenceHeight;
        public RetroPalette Palette => _palette;

        public float CameraDistance => _cameraDistance;
        public float CameraHeight => _cameraHeight;
        public float CameraTilt => _cameraTilt;
        public float FocalLength => _focalLength;
        public float ScreenOffsetY => _screenOffsetY;
        public float WallDisplayScale => _wallDisplayScale;
        public int BatterArtScale => _batterArtScale;
        public Vector3 BatterPosition => _batterPosition;
        public float MoundDistance => _moundDistance;
        public float MoundHeight => _moundHeight;
        public int PitchBallMaxDiameter => _pitchBallMaxDiameter;
        public float PitchBallPerspectiveExponent => _pitchBallPerspectiveExponent;
        public int HitBallMaxDiameter => _hitBallMaxDiameter;
        public float HitBallShrinkDistance => _hitBallShrinkDistance;
        public float HitBallShrinkExponent => _hitBallShrinkExponent;
    }
}
