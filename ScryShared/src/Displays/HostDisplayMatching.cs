namespace Scry.Shared.Displays;

/// <summary>One advertised mode from Windows: pixels plus refresh, at one screen's colour depth.</summary>
/// <param name="Interlaced">Whether Windows advertises the mode as interlaced.</param>
/// <param name="FixedOutput">The <c>DEVMODE.dmDisplayFixedOutput</c> value.</param>
public readonly record struct HostDisplayModeInfo(
    int PixelWidth,
    int PixelHeight,
    int RefreshHz,
    int BitsPerPixel,
    bool Interlaced = false,
    int FixedOutput = 0)
{
    /// <summary>The four facts a mode is matched on.</summary>
    public bool SameMode(HostDisplayModeInfo other) =>
        PixelWidth == other.PixelWidth && PixelHeight == other.PixelHeight && RefreshHz == other.RefreshHz &&
        BitsPerPixel == other.BitsPerPixel;
}

/// <summary>One selectable mode expressed in logical size, with its index in the mode list.</summary>
public readonly record struct HostDisplayCandidate(
    int Index,
    int Width,
    int Height,
    int PixelWidth,
    int PixelHeight,
    int RefreshHz)
{
    /// <summary>Logical pixels: the count a picture is made of and a display is sized by.</summary>
    public double Area => (double)Width * Height;

    /// <summary>Width over height.</summary>
    public double Ratio => Height > 0 ? (double)Width / Height : 0;
}
