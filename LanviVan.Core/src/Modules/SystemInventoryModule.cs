using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Safety;
using LanviVan.Core.Technician;

namespace LanviVan.Core.Modules;

/// <summary>
/// Writes down everything about the computer: model and serial number,
/// processor, memory, disks, Windows and its licence, the programs and
/// drivers that are installed, and the security chip.
/// </summary>
/// <remarks>
/// <para>
/// It never changes anything, and that is stated in the module's own
/// description. It is <see cref="RiskLevel.Low"/> and is not part of
/// TuneUp, so it is run by hand and on purpose, and never along with
/// something that changes a setting.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class SystemInventoryModule : IToolModule, IReadOnlyTool
{
    /// <inheritdoc />
    public string Id => "system-inventory";

    /// <inheritdoc />
    public string Name => "System Inventory";

    /// <inheritdoc />
    public ToolCategory Category => ToolCategory.Diagnostics;

    /// <inheritdoc />
    public string Description =>
        "Lists everything about this computer a technician needs: model and serial number, " +
        "parts, disks, Windows and its activation, programs and drivers. It only looks, and " +
        "can save the list for a ticket.";

    /// <inheritdoc />
    public RiskLevel RiskLevel => RiskLevel.Low;

    /// <inheritdoc />
    public bool IncludeInTuneUp => false;

    /// <inheritdoc />
    public bool SupportsUndo => false;

    /// <summary>The report most recently read, kept so it can be saved afterwards.</summary>
    public InventoryReport? LastReport { get; private set; }

    /// <inheritdoc />
    public bool IsAvailable(out string? unavailableReason)
    {
        // Without elevation the security chip and drive details cannot be read, so the module
        // refuses to run rather than return a partial report.
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "System Inventory needs to run as administrator to read " +
                                "the security chip and drive details.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    /// <inheritdoc />
    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        // The probe does blocking reads, so it runs on a pool thread; the token is passed both to
        // Task.Run and to the probe so a cancel before start skips the read and a cancel during it
        // stops the probe.
        var report = await Task.Run(
            () => InventoryProbe.Read(
                context.Logger,
                Id,
                (message, percent) => context.Report(Id, message, percent: percent),
                cancellationToken),
            cancellationToken).ConfigureAwait(false);

        // Export reads only this field, so a report must be stored here before saving can work;
        // each run replaces the previous one.
        LastReport = report;

        context.Logger.Info(
            $"Inventory read: {report.Programs.Count} programs, {report.Drivers.Count} drivers, " +
            $"{report.Disks.Count} disks, {report.ProblemDevices.Count} devices with a problem code",
            Id);

        context.Report(Id, "Done", percent: 100);

        // One timestamp is shared by the summary and the findings so both judge the report against
        // the same moment.
        var now = DateTime.Now;

        var warnings = new List<string>();
        // Each unreadable part becomes a warning rather than a failure, so the rest of the report
        // is still shown.
        if (!report.Activation.CouldRead)
        {
            warnings.Add("Windows activation could not be read.");
        }

        if (!report.Tpm.CouldRead)
        {
            warnings.Add("The security chip (TPM) could not be read.");
        }

        if (!report.DevicesReadable)
        {
            warnings.Add("Windows would not list its devices, so devices with problems could not be checked.");
        }

        // An empty driver list is taken to mean the read failed, since the report has no separate
        // flag for drivers.
        if (report.Drivers.Count == 0)
        {
            warnings.Add("The driver list could not be read.");
        }

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = InventoryAdvisor.Summarise(report, now),
            Findings = InventoryAdvisor.Build(report, now),
            Warnings = warnings
        };
    }

    /// <summary>Writes the inventory that was last read into a folder of the technician's choosing.</summary>
    public InventoryExportResult Export(
        ActionLogger logger,
        InventoryExportOptions options,
        string? targetFolder = null)
    {
        // Without a prior run there is nothing to write; the result names the folder that would
        // have been used and carries the reason, and no files are listed.
        if (LastReport is null)
        {
            return new InventoryExportResult(
                targetFolder ?? InventoryExport.DefaultFolder,
                Array.Empty<string>(),
                new[] { "Run System Inventory first, then save it." });
        }

        return InventoryExport.Write(LastReport, options, logger, targetFolder);
    }

    /// <inheritdoc />
    public Task<ExecutionResult> ExecuteAsync(
        ModuleContext context,
        AnalysisResult analysis,
        CancellationToken cancellationToken)
        => Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = "System Inventory only looks, so there was nothing to run."
        });

    /// <inheritdoc />
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
        => Task.FromResult(ExecutionResult.Blocked(Id, "System Inventory only looks, so there is nothing to undo."));
}
