namespace LanviVan.Core.Processes;

/// <summary>
/// One capture pass the way the user chose it.
/// </summary>
/// <remarks>
/// Bundling the choices into one object means <see cref="Light"/> and
/// <see cref="Full"/> are the whole story rather than separate toggles that
/// can drift apart. Any other combination is built with an object initializer.
/// </remarks>
public sealed record ProcessCaptureOptions
{
    /// <summary>
    /// Every option defaults to on, so a bare new() equals Live.
    /// </summary>
    public bool IncludeIdentity { get; init; } = true;

    public bool IncludeConnections { get; init; } = true;

    public bool IncludeServices { get; init; } = true;

    /// <summary>
    /// Background checking means signature results may arrive after the capture returns.
    /// </summary>
    public SignatureMode Signatures { get; init; } = SignatureMode.Background;

    /// <summary>
    /// How stale the cached service names may be before they are refetched.
    /// </summary>
    public TimeSpan ServicesMaxAge { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>The default: everything, signatures checked in the background.</summary>
    public static readonly ProcessCaptureOptions Live = new();

    /// <summary>
    /// Identity only: no connections, no services, no signature checks.
    /// </summary>
    public static readonly ProcessCaptureOptions Light = new()
    {
        IncludeConnections = false,
        IncludeServices = false,
        Signatures = SignatureMode.None,
    };

    /// <summary>Everything, signatures waited for.</summary>
    public static readonly ProcessCaptureOptions Full = new() { Signatures = SignatureMode.Wait };
}
