/*
 * Holds exact factors for converting imperial units and rpm into SI, plus helpers that divide by
 * the same factors to convert back.
 */
using UnityEngine;

namespace PixelBaseballDerby.Gameplay
{
    /// <summary>All gameplay simulation runs in meters and seconds; speeds are (m/s).</summary>
    public static class Units
    {
        public const float MphToMetersPerSecond = 0.44704f;
        public const float FeetToMeters = 0.3048f;
        public const float InchesToMeters = 0.0254f;
        /// <summary>
        /// The factor 2π/60 ≈ 0.1047 rad/s per rpm, so 1800 rpm is about 188.5 rad/s.
        /// </summary>
        public const float RpmToRadiansPerSecond = 2f * Mathf.PI / 60f;

        public static float MetersPerSecondToMph(float metersPerSecond)
        {
            return metersPerSecond / MphToMetersPerSecond;
        }

        public static float MetersToFeet(float meters)
        {
            return meters / FeetToMeters;
        }

        public static float RadiansPerSecondToRpm(float radiansPerSecond)
        {
            return radiansPerSecond / RpmToRadiansPerSecond;
        }
    }
}
