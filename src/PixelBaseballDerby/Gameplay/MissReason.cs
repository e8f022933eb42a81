namespace PixelBaseballDerby.Gameplay
{
    /// <summary>
    /// Why a pitch was missed, so the player learns swing timing and location.
    /// </summary>
    public enum MissReason
    {
        /// <summary>
        /// No miss; the neutral default.
        /// </summary>
        None = 0,

        /// <summary>
        /// Swung too early.
        /// </summary>
        TooEarly = 1,

        /// <summary>
        /// Swung too late.
        /// </summary>
        TooLate = 2,

        /// <summary>
        /// Ball met the end of the bat.
        /// </summary>
        OffEndOfBat = 3,

        /// <summary>
        /// Swung under the pitch.
        /// </summary>
        SwungUnder = 4,

        /// <summary>
        /// Swung over the pitch.
        /// </summary>
        SwungOver = 5
    }
}
