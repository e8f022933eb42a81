/*
 * Immutable outcome of one swing: either a miss with its reason, or a hit carrying exit velocity,
 * launch and spray angles, spin, spin axis and collision efficiency. The timing error in
 * milliseconds is kept in both cases.
 */
using UnityEngine;

namespace PixelBaseballDerby.Gameplay
{
    public readonly struct ContactResult
    {
        public bool MadeContact { get; }
        public MissReason Miss { get; }
        public Vector3 ExitVelocity { get; }
        /// <summary>
        /// ExitSpeed is computed from ExitVelocity on each read, so a miss reports 0.
        /// </summary>
        public float ExitSpeed => ExitVelocity.magnitude;
        public float LaunchAngle { get; }
        public float SprayAngle { get; }
        public float SpinRate { get; }
        public Vector3 SpinAxis { get; }
        public float CollisionEfficiency { get; }
        public float TimingErrorMs { get; }

        private ContactResult(bool madeContact, MissReason miss, Vector3 exitVelocity,
            float launchAngle, float sprayAngle, float spinRate, Vector3 spinAxis,
            float collisionEfficiency, float timingErrorMs)
        {
            MadeContact = madeContact;
            Miss = miss;
            ExitVelocity = exitVelocity;
            LaunchAngle = launchAngle;
            SprayAngle = sprayAngle;
            SpinRate = spinRate;
            SpinAxis = spinAxis;
            CollisionEfficiency = collisionEfficiency;
            TimingErrorMs = timingErrorMs;
        }

        /// <summary>
        /// Misses carry zero velocity, angles, spin and efficiency, with Vector3.right as the axis.
        /// Hit always sets MissReason.None.
        /// </summary>
        public static ContactResult Missed(MissReason reason, float timingErrorMs)
            => new ContactResult(false, reason, Vector3.zero, 0f, 0f, 0f, Vector3.right, 0f, timingErrorMs);

        public static ContactResult Hit(Vector3 exitVelocity, float launchAngle, float sprayAngle,
            float spinRate, Vector3 spinAxis, float collisionEfficiency, float timingErrorMs)
            => new ContactResult(true, MissReason.None, exitVelocity, launchAngle, sprayAngle, spinRate, spinAxis, collisionEfficiency, timingErrorMs);
    }
}
