using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Startup;

/// <summary>
/// Where the startup manager reads and changes services. The real one is the service manager;
/// tests hand over their own.
/// </summary>
public interface IStartupServiceStore
{
    IReadOnlyList<ServiceRecord> ReadAll(ActionLogger logger, List<string> warnings, CancellationToken cancellationToken);

    /// <summary>The service read fresh, or null when it is not installed.</summary>
    ServiceRecord? Find(string name);

    /// <summary>Exports the service's registry key before it is changed.</summary>
    Task<RegistryBackupResult> BackupAsync(ModuleContext context, string name, CancellationToken cancellationToken);

    /// <summary>
    /// Sets how the service starts. A null <paramref name="delayedAutoStart"/> leaves the delayed
    /// flag alone.
    /// </summary>
    void SetStartType(string name, ServiceStartChoice start, bool? delayedAutoStart = null);
}
