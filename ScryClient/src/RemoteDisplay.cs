namespace Scry.Client;

/// <summary>
/// One remote display's recorded geometry.
/// </summary>
public sealed record RemoteDisplay(int Id, string Name, int Width, int Height);
