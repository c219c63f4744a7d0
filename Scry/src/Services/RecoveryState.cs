/*
 * Immutable pair of whether a recovery notice shows and its text.
 */
namespace Scry.Services;

public sealed record RecoveryState(bool IsVisible, string Message);
