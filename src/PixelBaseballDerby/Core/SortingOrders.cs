namespace PixelBaseballDerby.Core
{
    /// <summary>
    /// Back-to-front draw order for every sprite the game creates.
    /// </summary>
    public static class SortingOrders
    {
        /// <summary>
        /// Scenery and background.
        /// </summary>
        public const int Field = 0;

        /// <summary>
        /// Shadows under the action.
        /// </summary>
        public const int Shadow = 5;

        /// <summary>
        /// The pitcher.
        /// </summary>
        public const int Pitcher = 10;

        /// <summary>
        /// The batter in the box.
        /// </summary>
        public const int Batter = 20;

        /// <summary>
        /// The pitched and hit ball.
        /// </summary>
        public const int Ball = 30;

        /// <summary>
        /// HUD above the field.
        /// </summary>
        public const int Hud = 100;
    }
}
