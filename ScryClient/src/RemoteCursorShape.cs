namespace Scry.Client;

/// <summary>A remote pointer image: its PNG bytes plus its hotspot offset.</summary>
public sealed record RemoteCursorShape(long Id, byte[] Png, int HotspotX, int HotspotY);
