using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Power;

/// <summary>
/// The machine under the power page: reading every power fact at once, and the few reads and writes the changes
/// make. Win32 results come back as the error code (0 is success) so <see cref="PowerRules.MeansManaged"/> can
/// tell a policy refusal from a failure.
/// </summary>
public interface IPowerPlatform
{
    /// <summary>Everything the page needs, read once.</summary>
    PowerFacts Read(ModuleContext context, string moduleId, CancellationToken cancellationToken);

    /// <summary>True when a policy sets the power plans now.</summary>
    bool IsManaged();

    /// <summary>The active power plan, or null when it could not be read.</summary>
    Guid? ActiveScheme();

    /// <summary>Makes a plan the active one; the Win32 result.</summary>
    uint SetActiveScheme(Guid scheme);

    /// <summary>A plan's processor maximum when plugged in, in percent; the Win32 result.</summary>
    uint ReadProcessorMaxAc(Guid scheme, out int value);

    /// <summary>Writes a plan's processor maximum when plugged in; the Win32 result.</summary>
    uint WriteProcessorMaxAc(Guid scheme, int value);

    /// <summary>True when a policy sets Fast Startup.</summary>
    bool FastStartupByPolicy();

    /// <summary>The <c>HiberbootEnabled</c> value, or null when it is not there.</summary>
    int? ReadHiberboot();

    /// <summary>Writes <c>HiberbootEnabled</c>; null deletes the value.</summary>
    void WriteHiberboot(int? value);

    /// <summary>What the hibernation file is now.</summary>
    HiberFileKind ReadHiberFileType();

    /// <summary>Sets the hibernation file to reduced or full (<c>powercfg /hibernate /type</c>).</summary>
    Task<ProcessResult> SetHiberFileTypeAsync(ModuleContext context, string moduleId, bool reduced, CancellationToken cancellationToken);

    /// <summary>Saves a plan to a file (<c>powercfg /export</c>); the path is null when nothing was written.</summary>
    Task<(ProcessResult Result, string? Path)> ExportSchemeAsync(ModuleContext context, string moduleId, Guid scheme, CancellationToken cancellationToken);

    /// <summary>Backs up a registry key; true with a null path when the key does not exist.</summary>
    Task<(bool BackedUp, string? Path)> BackupRegistryKeyAsync(ModuleContext context, string moduleId, string key, CancellationToken cancellationToken);
}
