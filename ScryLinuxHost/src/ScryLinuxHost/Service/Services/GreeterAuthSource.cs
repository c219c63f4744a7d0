namespace ScryLinuxHost.Service.Services;

/// <summary>The source a greeter authentication is attributed to.</summary>
public enum GreeterAuthSource
{
    /// <summary>
    /// None means no source is attributed.
    /// </summary>
    None,
    Logind,
    LightDm,
    Gdm,
    Sddm,
}
