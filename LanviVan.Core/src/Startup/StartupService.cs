using LanviVan.Core.Platform;

namespace LanviVan.Core.Startup;

/// <summary>
/// One service that starts with Windows, judged: the program it runs, who signed it, and why it
/// is not offered, if it is not.
/// </summary>
public sealed record StartupService
{
    public required ServiceRecord Record { get; init; }

    /// <summary>The program file the service runs, when it could be worked out.</summary>
    public string? ImagePath { get; init; }

    public SignatureInfo Signature { get; init; } = SignatureInfo.Unsigned;

    public ServiceExclusion Exclusion { get; init; }

    /// <summary>A slow start Windows noted for this service, if any.</summary>
    public SlowStartNote? SlowNote { get; init; }

    public string Name => Record.Name;

    public string DisplayName => Record.DisplayName;

    /// <summary>It may be set to Manual.</summary>
    public bool IsOffered => Exclusion == ServiceExclusion.None;

    /// <summary>Shown but locked: Windows or the antivirus protects it.</summary>
    public bool IsLockedProtected => Exclusion is ServiceExclusion.LaunchProtected or ServiceExclusion.SecurityProduct;
}
