using LanviVan.Core.Platform;

namespace LanviVan.Core.DeepStartup;

/// <summary>
/// One thing Windows runs for you somewhere, in a shape that is the same
/// whether it came from a registry key, a service, a scheduled task, or a
/// startup folder.
/// </summary>
public sealed class AutorunItem
{
    /// <summary>Where Windows was told to run it from.</summary>
    public required AutorunArea Area { get; init; }

    /// <summary>The registry key, scheduled task path, or folder.</summary>
    public required string Location { get; init; }

    /// <summary>What it is called there. Value name, service name, task name, file name.</summary>
    public required string Name { get; init; }

    /// <summary>The full command line Windows runs, exactly as recorded.</summary>
    public string? Command { get; init; }

    /// <summary>The executable the command launches, resolved.</summary>
    public string? ImagePath { get; init; }

    /// <summary>
    /// When set, this is checked before ImagePath for hidden commands, so the command is judged
    /// against the program that hosts it.
    /// </summary>
    public string? HostPath { get; init; }

    public AutorunFileState File { get; init; }

    public bool WindowsDefault { get; init; }

    public bool PackagedApp { get; init; }

    /// <summary>
    /// True unless the source says otherwise.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Flags raised while collecting the entry. Evaluate keeps them and puts them first.
    /// </summary>
    public IReadOnlyList<(AutorunFlag, string)> SourceFlags { get; init; } = Array.Empty<(AutorunFlag, string)>();

    /// <summary>
    /// The signature of <see cref="ImagePath"/>. Unsigned until it is set, which is
    /// the safe answer rather than a friendly one.
    /// </summary>
    public SignatureInfo Signature { get; set; } = SignatureInfo.Unsigned;

    /// <summary>Extra details shown with the entry.</summary>
    public IReadOnlyList<string> Facts { get; init; } = Array.Empty<string>();
}
