#if WINDOWS
namespace Scry.Utilities;

/// <summary>The running build's version (the shared <see cref="ScryLinuxHost.Utilities.Constants.Version"/>).</summary>
public static class AppVersion
{
    public static string Current => ScryLinuxHost.Utilities.Constants.Version;
}
#endif
