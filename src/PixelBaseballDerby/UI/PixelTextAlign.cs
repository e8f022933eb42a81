namespace PixelBaseballDerby.UI
{
    /// <summary>
    /// Horizontal anchor for pixel text inside its text object.
    /// </summary>
    public enum PixelTextAlign
    {
        /// <summary>
        /// Anchored at the left edge.
        /// </summary>
        Left = 0,

        /// <summary>
        /// Centered on the text object.
        /// </summary>
        Center = 1,

        /// <summary>
        /// Anchored at the right edge.
        /// </summary>
        Right = 2
    }
}
