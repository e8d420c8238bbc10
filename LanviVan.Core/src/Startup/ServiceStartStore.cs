/*
 * Gives Startup manager its service store: reading, finding and setting start types go straight to
 * ServiceStartConfig, and only the backup goes elsewhere, to the context's registry exporter.
 */
using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Startup;

/// <summary>
/// The service store over Platform/ServiceStartConfig.
///
/// Before a start type changes, the service's key under Services is exported as a backup.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServiceStartStore : IStartupServiceStore
{
    public const string ServicesKey = @"HKLM\SYSTEM\CurrentControlSet\Services";

    public IReadOnlyList<ServiceRecord> ReadAll(ActionLogger logger, List<string> warnings, CancellationToken cancellationToken)
        => ServiceStartConfig.ReadAll(logger, warnings, cancellationToken);

    public ServiceRecord? Find(string name) => ServiceStartConfig.Query(name);

    /// <summary>
    /// Exports only the one service's subkey. For a service named Spooler the path is
    /// HKLM\SYSTEM\CurrentControlSet\Services\Spooler, and the export is tagged with the
    /// startup-manager module id.
    /// </summary>
    public Task<RegistryBackupResult> BackupAsync(ModuleContext context, string name, CancellationToken cancellationToken)
        => context.RegistryBackup.ExportAsync(ServicesKey + "\\" + name, "startup-manager", cancellationToken);

    public void SetStartType(string name, ServiceStartChoice start, bool? delayedAutoStart)
        => ServiceStartConfig.SetStartType(name, start, delayedAutoStart);
}
