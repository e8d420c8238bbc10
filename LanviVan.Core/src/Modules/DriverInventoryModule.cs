using System.Globalization;
using System.Runtime.Versioning;
using System.Text;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Drivers;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Modules;

/// <summary>
/// Lists the driver packages that did not come with Windows.
/// </summary>
/// <remarks>
/// Packages a device uses come first, then the ones no device uses, with a way to export the list to a spreadsheet.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class DriverInventoryModule : IToolModule, IReadOnlyTool
{
    /// <summary>
    /// A reader is built for each analysis so it can log to that run's logger.
    /// </summary>
    private readonly Func<ActionLogger, IDriverStoreReader> _readerFor;

    public DriverInventoryModule() : this(logger => new WindowsDriverStoreReader(logger))
    {
    }

    internal DriverInventoryModule(Func<ActionLogger, IDriverStoreReader> readerFor)
    {
        _readerFor = readerFor;
    }

    /// <inheritdoc />
    public string Id => "driver-inventory";

    /// <inheritdoc />
    public string Name => "Driver Inventory";

    /// <inheritdoc />
    public ToolCategory Category => ToolCategory.Diagnostics;

    /// <inheritdoc />
    public string Description =>
        "Lists every driver package that did not come with Windows: who made it, its version and date, " +
        "who signed it, and whether a device uses it. Only looks.";

    /// <inheritdoc />
    public RiskLevel RiskLevel => RiskLevel.Low;

    /// <inheritdoc />
    public bool IncludeInTuneUp => false;

    /// <inheritdoc />
    public bool SupportsUndo => false;

    /// <summary>
    /// The packages the latest analysis read, so an export writes the same rows the screen shows. Null until one
    /// has run.
    /// </summary>
    public IReadOnlyList<DriverPackage>? LastPackages { get; private set; }

    /// <inheritdoc />
    public bool IsAvailable(out string? unavailableReason)
    {
        unavailableReason = null;
        return true;
    }

    /// <inheritdoc />
    public Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        context.Report(Id, "Reading the driver store", 10);

        // The packages are read synchronously, so AnalyzeAsync finishes before it returns its
        // task.
        IReadOnlyList<DriverPackage> packages = _readerFor(context.Logger).Packages();
        // Kept before the findings are built so that SaveCsv exports exactly this read, in its
        // unsorted order.
        LastPackages = packages;

        // Packages in use sort before unused ones, and within each group by provider ignoring
        // case; a null provider sorts before named ones.
        var findings = packages
            .OrderBy(p => p.InUse ? 0 : 1)
            .ThenBy(p => p.Provider, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => new Finding
            {
                Group = p.InUse ? "In use" : "Not in use",
                Label = (p.Provider ?? "Unknown provider") + ", " + (p.ClassName ?? "unknown class"),
                Value = (p.Version ?? "?") + (p.Date is { } d ? ", " + DriverWording.Day(d) : string.Empty),
                Severity = p.Signer is null || p.Signer.StartsWith("Not valid", StringComparison.Ordinal)
                    ? FindingSeverity.Concern : FindingSeverity.Info,
                Detail = p.PublishedName + (p.OriginalName is null ? string.Empty : $" ({p.OriginalName})")
                    + Environment.NewLine + "Signed by: " + (p.Signer ?? "could not be read")
                    + Environment.NewLine + "Devices using it: "
                    + p.DevicesUsingIt.ToString(CultureInfo.InvariantCulture)
            })
            .ToList();

        // Counted from the same list, so the log and the summary agree with the findings.
        int inUse = packages.Count(p => p.InUse);
        context.Logger.Info($"Driver inventory: {packages.Count} third-party package(s), " +
                            $"{inUse} in use.", Id);
        context.Report(Id, "Done", 100);

        return Task.FromResult(new AnalysisResult
        {
            ModuleId = Id,
            Summary = packages.Count == 0
                ? "No driver packages beyond the ones that came with Windows."
                : $"{packages.Count} third-party driver package(s), {inUse} in use.",
            Findings = findings
        });
    }

    /// <summary>
    /// Renders the packages as a spreadsheet. Quoted so a provider name with a comma in it does not move the
    /// columns.
    /// </summary>
    public static string ToCsv(IEnumerable<DriverPackage> packages)
    {
        var csv = new StringBuilder();
        // CRLF row endings and a header row are what spreadsheet programs expect from CSV.
        csv.Append("Published name,Original name,Provider,Class,Version,Date,Signer,Devices using it\r\n");
        foreach (DriverPackage p in packages)
        {
            // Each text field is quoted, so an empty cell comes out as "" whether the value was
            // null or empty; the device count is written unquoted with invariant digits.
            csv.Append(string.Join(",",
                Quote(p.PublishedName), Quote(p.OriginalName), Quote(p.Provider), Quote(p.ClassName),
                Quote(p.Version), Quote(p.Date is { } d ? DriverWording.Day(d) : null), Quote(p.Signer),
                p.DevicesUsingIt.ToString(CultureInfo.InvariantCulture)));
            csv.Append("\r\n");
        }
        return csv.ToString();
    }

    /// <summary>
    /// Writes the latest analysis as a CSV into <paramref name="folder"/>. Null when <see cref="AnalyzeAsync"/>
    /// has not run, or when a file of that name already exists.
    /// </summary>
    /// <param name="folder">Where the file goes; created if missing.</param>
    /// <param name="logger">Where the export is recorded.</param>
    public string? SaveCsv(string folder, ActionLogger logger)
    {
        if (LastPackages is null)
        {
            return null;
        }

        Directory.CreateDirectory(folder);
        // The name is stamped to the second, so two saves in the same second collide, and the
        // second one returns null instead of overwriting.
        string path = Path.Combine(folder, $"driver-inventory-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        if (File.Exists(path))
        {
            return null;
        }

        // The UTF-8 byte-order mark lets spreadsheet programs read non-ASCII provider names
        // correctly.
        File.WriteAllText(path, ToCsv(LastPackages), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        logger.Action("Saved the driver inventory", Id, path, $"{LastPackages.Count} rows");
        return path;
    }

    /// <inheritdoc />
    public Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis,
        CancellationToken cancellationToken) =>
        Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = "Driver Inventory only looks, so there was nothing to run."
        });

    /// <inheritdoc />
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken) =>
        Task.FromResult(ExecutionResult.Blocked(Id, "Driver Inventory only looks, so there is nothing to undo."));

    /// <summary>
    /// Embedded quotes are doubled, as CSV quoting requires: a"b becomes "a""b".
    /// </summary>
    internal static string Quote(string? value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
}
