namespace Scry.Core.Platform
{
    /// <summary>
    /// Coarse encoded-frame vs raw-BGRA marker.
    /// </summary>
    public enum CaptureFrameKind
    {
        /// <summary>
        /// Explicit values because the kind is compared by number.
        /// </summary>
        Encoded = 0,
        RawBgra = 1,
    }
}
