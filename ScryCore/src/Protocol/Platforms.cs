/*
 * Lowercase string identifiers for the Linux, Windows and Mac platforms.
 */
namespace Scry.Core.Protocol;

public static class Platforms
{
    public const string Linux = "linux";
    public const string Windows = "windows";
    public const string Mac = "mac";
}
