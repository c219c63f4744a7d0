namespace Scry.HostAgent.Capture;

/// <summary>
/// One captured frame as a BGRA buffer.
/// </summary>
public class CapturedFrame
{
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Not read by the encoder, which passes Bgra on together with the width and height only.
    /// </summary>
    public int Stride { get; set; }
    public byte[] Bgra { get; set; } = Array.Empty<byte>();
}
