namespace PixelBaseballDerby.Core
{
    /// <summary>
    /// The game's play states, in the order of the play loop.
    /// </summary>
    public enum GameState
    {
        /// <summary>
        /// Title screen before the first game.
        /// </summary>
        Title = 0,

        /// <summary>
        /// Batter is set, waiting for the pitch.
        /// </summary>
        Ready = 1,

        /// <summary>
        /// Pitcher is winding up, before the release.
        /// </summary>
        Windup = 2,

        /// <summary>
        /// Ball is in flight from the hand to the plate.
        /// </summary>
        Pitch = 3,

        /// <summary>
        /// Ball has left the bat.
        /// </summary>
        Flight = 4,

        /// <summary>
        /// Pitch result is showing.
        /// </summary>
        Result = 5,

        /// <summary>
        /// Final score screen.
        /// </summary>
        GameOver = 6
    }
}
