namespace LanviVan.Core.Licensing;

/// <summary>
/// Things a licence can unlock. <see cref="Editions.EditionFor(Feature)"/> says which edition each
/// needs; one it does not list is free.
/// </summary>
public enum Feature
{
    TechnicianMode,
    NewJobs,
    Procedures,
    DiagnosticsTools,
    PortableMode,
    CliProcedures,
    Invoices,
    Autopilot,
    Watchdog,
    ReportArchive,
    AppAutoUpdates,
    StartupHistory,
    JobRecords,

    /// <summary>The App's name for starting a job; the same gate as <see cref="NewJobs"/>.</summary>
    JobCreation = NewJobs,

    /// <summary>The App's name for estimates and invoices; the same gate as <see cref="Invoices"/>.</summary>
    Billing = Invoices,

    /// <summary>
    /// The App's name for saving a setup list as a procedure to run elsewhere; the same gate as
    /// <see cref="Procedures"/>.
    /// </summary>
    RemotePreviewRun = Procedures,
}
