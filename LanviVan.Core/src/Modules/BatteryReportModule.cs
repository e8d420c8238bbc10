using LanviVan.Core.Abstractions;
using LanviVan.Core.Technician;

namespace LanviVan.Core.Modules;

/// <summary>
/// Reads the state of the battery and reports it. It changes nothing about the
/// machine.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class BatteryReportModule : IToolModule, IReadOnlyTool
{
    public string Id => "battery-report";

    public string Name => "Battery Report";

    public ToolCategory Category => ToolCategory.Diagnostics;

    public string Description =>
        "Shows how worn the battery is, how many times it has been charged, how its " +
        "capacity has changed and how long a charge lasts. It only looks.";

    public RiskLevel RiskLevel => RiskLevel.Low;

    public bool IncludeInTuneUp => false;

    public bool SupportsUndo => false;

    public bool IsAvailable(out string? unavailableReason)
    {
        var caps = BatteryProbe.ReadCapabilities();

        // There is nothing to read on a computer with no battery, and saying so
        // plainly is better than presenting a report full of blanks. No
        // capability data at all is not taken as "no battery" on its own:
        // Win32_Battery is asked instead.
        var win32Batteries =
            caps is null
                ? LanviVan.Core.Platform.CimQuery.Query(
                    "SELECT Name FROM Win32_Battery", null, Id).Count
                : 0;

        unavailableReason = UnavailableReason(caps, win32Batteries);
        return unavailableReason is null;
    }

    /// <summary>
    /// Why this computer should not be offering a battery report, or null when
    /// there is one to read. Covers a computer with no capability data at all,
    /// and one whose only battery is a backup power box.
    /// </summary>
    internal static string? UnavailableReason(
        LanviVan.Core.Technician.PowerCapabilities? caps, int win32Batteries)
    {
        if (caps is null)
        {
            return win32Batteries > 0
                ? null
                : "This computer has no battery, so there is no battery report. " +
                  "Desktop computers do not have one.";
        }

        // A machine that reports capabilities but no battery gets the same wording as one with no
        // data and no Win32 battery.
        if (!caps.BatteriesPresent)
            return "This computer has no battery, so there is no battery report. " +
                   "Desktop computers do not have one.";

        // A UPS is a battery, but a battery report from a box that holds a few
        // minutes of charge describes the box rather than the machine the user
        // is asking about.
        if (caps.BatteriesAreShortTerm)
            return "The only battery Windows sees is a backup power box (a UPS), which " +
                   "has no battery report.";

        return null;
    }

    public async Task<AnalysisResult> AnalyzeAsync(
        ModuleContext context, CancellationToken cancellationToken)
    {
        // Availability is checked again because the battery can be removed, or the data change,
        // between listing and analysis. When this is false the reason is never null, which the !
        // relies on.
        if (!IsAvailable(out var reason))
        {
            return new AnalysisResult
            {
                ModuleId = Id,
                Summary = reason!,
                BlockedReason = reason
            };
        }

        var facts = await BatteryProbe.ReadAsync(
                context.Logger, Id,
                (message, percent) => context.Report(Id, message, percent),
                cancellationToken)
            .ConfigureAwait(false);

        context.Report(Id, "Done", 100);

        var warnings = new List<string>();
        // A problem reading the report still yields findings from whatever was read, with the
        // problem added as a warning.
        if (facts.ReportProblem is not null)
            warnings.Add(facts.ReportProblem);

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = BatteryReportRules.Summarise(facts),
            Findings = BatteryReportRules.Build(facts, DateTime.Now),
            Warnings = warnings
        };
    }

    public Task<ExecutionResult> ExecuteAsync(
        ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // Analyze already did the one thing this module does.
        return Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = "Battery Report only looks, so there was nothing to run."
        });
    }

    public Task<ExecutionResult> UndoAsync(
        ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        // Nothing changed, so there is nothing to undo.
        return Task.FromResult(ExecutionResult.Blocked(Id,
            "Battery Report only looks, so there is nothing to undo."));
    }
}
