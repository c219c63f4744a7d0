/*
 * Immutable description of a remote display: id, name and dimensions.
 */
namespace Scry.Services;

public sealed record RemoteDisplay(int Id, string Name, int Width, int Height);
