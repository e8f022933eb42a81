namespace PixelBaseballDerby.Input
{
    /// <summary>
    /// One swing as the input measured it. Launch time and angle come from the gesture (or the
    /// key press, or a scheduled swing), while bat speed is already mapped from the power so the
    /// physics never needs the swing settings to read it.
    /// </summary>
    public readonly struct SwingCommand
    {
        /// <summary>
        /// Game time (Time.time) at which the swing launched, already corrected for input latency;
        /// contact timing is judged from it.
        /// </summary>
        public float LaunchTime { get; }

        /// <summary>
        /// Bat speed at contact, in metres per second.
        /// </summary>
        public float BatSpeed { get; }

        /// <summary>
        /// Degrees added to the base attack angle; positive tilts the swing upward.
        /// </summary>
        public float AttackAngleOffset { get; }

        /// <summary>
        /// The swing's strength from 0 to 1, the factor that placed BatSpeed between the minimum
        /// and maximum bat speed.
        /// </summary>
        public float Power { get; }

        /// <summary>
        /// Creates a swing from its launch time, bat speed (m/s), attack-angle offset (degrees)
        /// and normalized power.
        /// </summary>
        public SwingCommand(float launchTime, float batSpeed, float attackAngleOffset, float power)
        {
            LaunchTime = launchTime;
            BatSpeed = batSpeed;
            AttackAngleOffset = attackAngleOffset;
            Power = power;
        }
    }
}
