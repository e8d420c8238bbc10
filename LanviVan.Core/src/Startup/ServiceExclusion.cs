namespace LanviVan.Core.Startup;

/// <summary>
/// Why a service is not offered to be set to Manual, or <see cref="None"/> when it is. The
/// names are logged as text, so they read as the reason itself.
/// </summary>
public enum ServiceExclusion
{
    /// <summary>Offered: every check passed.</summary>
    None,

    /// <summary>On the list of services Windows keeps running.</summary>
    AlwaysKept,

    /// <summary>A driver or a per-user service template, not a program service.</summary>
    NotAProgramService,

    /// <summary>It does not start the way the change would expect (automatic for Manual, manual for Automatic).</summary>
    NotAutomatic,

    /// <summary>Its program file could not be worked out, so it cannot be checked.</summary>
    UnknownProgram,

    /// <summary>Its program lives under the Windows folder.</summary>
    WindowsFolder,

    /// <summary>Its program is signed by Microsoft.</summary>
    MicrosoftSigned,

    /// <summary>Windows runs it as a launch-protected (anti-malware) process.</summary>
    LaunchProtected,

    /// <summary>Part of a registered security product, or a protected startup item.</summary>
    SecurityProduct,

    /// <summary>Other services depend on it.</summary>
    Dependency,

    /// <summary>A kind of service that is never suggested (security, sync, devices and the like).</summary>
    NeverSuggestedKind
}
