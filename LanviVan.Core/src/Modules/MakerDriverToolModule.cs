/*
 * Finds maker driver tools through a platform object, turns each signed, runnable tool into three
 * unticked rows (scan, install and a BIOS add-on), and later runs whichever rows were ticked.
 * AnalyzeAsync tags each row with a MakerToolChange holding the tool's path. ExecuteAsync reads
 * those states back, checks that each BIOS tick is paired with an install, that the careful
 * confirmation was given and what the firmware conditions allow, then calls Find again and runs
 * only paths that still match a signed, runnable tool. A fresh platform is built from the
 * context's logger on each call, and undo is always refused.
 */
using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Drivers;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Modules;

/// <summary>
/// Lets a PC maker's own driver tool check for and install its own updates.
///
/// What Brightfix can do is find a tool that the maker has already signed and run it, without anyone having
/// to find the right folder.
///
/// BIOS and firmware travel with the same tool, so they are left out unless optionally ticked.</summary>
[SupportedOSPlatform("windows")]
public sealed class MakerDriverToolModule : IToolModule, IRequiresRestorePoint, INeverUnattended, IHasCarefulTick
{
    public const string ModuleId = "maker-driver-tools";

    public const string InstallQuestion =
        "The maker's tool will download and install its updates for this PC. Brightfix's Undo cannot take them back; "
      + "use the restore point if something goes wrong. The PC is not restarted for you.";

    public const string BiosQuestion =
        "BIOS and firmware updates change the software that starts the PC and cannot be undone. If power is lost "
      + "during the update, the PC may not start. Keep it plugged in and do not turn it off during the restart. "
      + "The maker's tool handles BitLocker for its BIOS updates with its own settings; make sure you know where "
      + "the recovery key is.";

    /// <summary>
    /// Builds the platform for a given logger; the public constructor supplies the Windows
    /// implementation, and the internal one lets another implementation be passed in.
    /// </summary>
    private readonly Func<ActionLogger, IMakerToolPlatform> _platformFor;

    public MakerDriverToolModule()
        : this(logger => new WindowsMakerToolPlatform(logger))
    {
    }

    internal MakerDriverToolModule(Func<ActionLogger, IMakerToolPlatform> platformFor) => _platformFor = platformFor;

    public string Id => ModuleId;

    public string Name => "PC Maker Driver Tool";

    public ToolCategory Category => ToolCategory.Diagnostics;

    public string Description =>
        "Runs the PC maker's own driver tool, when it is already installed and signed by the maker, to scan for "
      + "or install its updates. BIOS updates are left out unless you tick them.";

    public RiskLevel RiskLevel => RiskLevel.High;

    public bool IncludeInTuneUp => false;

    public bool SupportsUndo => false;

    /// <summary>
    /// Returning null adds no extra wording for any set of ticks.
    /// </summary>
    public string? TickTextFor(IReadOnlyCollection<PlannedChange> ticked) => null;

    /// <summary>
    /// Always available: a PC with no usable tool simply gets no rows from AnalyzeAsync instead of
    /// being reported as unavailable.
    /// </summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        unavailableReason = null;
        return true;
    }

    public Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var platform = _platformFor(context.Logger);
        var changes = new List<PlannedChange>();
        var findings = new List<Finding>();

        foreach (var found in platform.Find())
        {
            var tool = found.Tool;

            // An unsigned tool gets only a warning finding and no rows, so it can never be ticked.
            if (!found.SignedByMaker)
            {
                findings.Add(new Finding
                {
                    Label = tool.Name,
                    Value = "Not run",
                    Severity = FindingSeverity.Warning,
                    Note = $"It is not signed by {tool.Maker}, so Brightfix will not run it.",
                    Detail = found.Path
                });

                continue;
            }

            // A signed tool that cannot run is listed with its Unsupported text as the note and no
            // severity, and it also gets no rows.
            if (!tool.CanRun)
            {
                findings.Add(new Finding
                {
                    Label = tool.Name,
                    Value = "Found",
                    Note = tool.Unsupported,
                    Detail = found.Path
                });

                continue;
            }

            findings.Add(new Finding
            {
                Label = tool.Name,
                Value = $"Found, signed by {tool.Maker}",
                Severity = FindingSeverity.Good,
                Detail = found.Path
            });

            // Low risk and reversible because the scan installs nothing. The Target shown here
            // uses a placeholder folder; the real arguments are rebuilt at execution with the
            // actual folder.
            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.ProcessCommand,
                Group = tool.Name,
                Risk = RiskLevel.Low,
                Selected = false,
                IsReversible = true,
                Description = $"Scan with {tool.Name}. It looks for {tool.Maker}'s updates and saves a report. It installs nothing.",
                Target = $"\"{found.Path}\" {MakerToolCommands.DellScan("<report folder>")}",
                State = new MakerToolChange(tool.Name, found.Path, MakerToolAction.Scan)
            });

            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.ProcessCommand,
                Group = tool.Name,
                Risk = RiskLevel.High,
                Selected = false,
                IsReversible = false,
                Description = $"Install with {tool.Name}: drivers, applications and other updates. BIOS and firmware are left out.",
                Target = $"\"{found.Path}\" {MakerToolCommands.DellApply("<log folder>", false)}",
                SecondConfirmation = InstallQuestion,
                State = new MakerToolChange(tool.Name, found.Path, MakerToolAction.Install)
            });

            // This Target is only an argument fragment for display. The row never runs by itself
            // and only changes the install arguments for the same path.
            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.ProcessCommand,
                Group = tool.Name,
                Risk = RiskLevel.High,
                Selected = false,
                IsReversible = false,
                Description = "Also include BIOS and firmware updates in the install. Tick this only with Install, and only with the PC plugged in.",
                Target = "-updateType=bios,firmware,driver,application,others",
                SecondConfirmation = BiosQuestion,
                State = new MakerToolChange(tool.Name, found.Path, MakerToolAction.IncludeBios)
            });
        }

        // Each runnable tool adds exactly three rows, so an empty list means no runnable tool was
        // found, even if unsigned or unsupported tools appear among the findings.
        return Task.FromResult(new AnalysisResult
        {
            ModuleId = Id,
            Summary = changes.Count > 0
                ? "The PC maker's driver tool is installed and can be run."
                : "No PC maker driver tool that Brightfix can run is installed.",
            Changes = changes,
            Findings = findings
        });
    }

    public async Task<ExecutionResult> ExecuteAsync(
        ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // Only selected rows whose State is a MakerToolChange are kept; OfType drops any other
        // state.
        var ticked = analysis.Changes
            .Where(c => c.Selected)
            .Select(c => c.State)
            .OfType<MakerToolChange>()
            .ToList();

        if (ticked.Count == 0)
        {
            return new ExecutionResult { ModuleId = Id, Succeeded = true, Summary = "Nothing was ticked, so nothing was run." };
        }

        var platform = _platformFor(context.Logger);
        // The first install across all tools is used only to decide whether the careful question
        // is needed; bios is true if any tool has BIOS ticked.
        var install = ticked.FirstOrDefault(t => t.Action == MakerToolAction.Install);
        var bios = ticked.Any(t => t.Action == MakerToolAction.IncludeBios);

        // BIOS without Install for the same tool is refused before anything runs, so a lone BIOS
        // tick can never quietly fall back to a plain install or a scan.
        if (ticked.Any(b => b.Action == MakerToolAction.IncludeBios
            && !ticked.Any(i => i.Action == MakerToolAction.Install && i.Path == b.Path)))
        {
            return ExecutionResult.Blocked(Id, "BIOS and firmware are only included with Install. Tick Install too, or untick BIOS.");
        }

        // A scan on its own skips this check; any ticked install needs the careful confirmation
        // before anything runs.
        if (install is not null && !ModuleOptions.IsCarefulConfirmed(context))
        {
            return ExecutionResult.Blocked(Id, "Installing needs its careful question answered first, so nothing was run.");
        }

        if (bios)
        {
            // Firmware conditions are checked once for the whole run. A non-null message blocks
            // everything, including scans that were ticked alongside.
            var firmwareBlock = DriverRules.FirmwareBlock(platform.Conditions());
            if (firmwareBlock is not null)
            {
                return ExecutionResult.Blocked(Id, firmwareBlock);
            }
        }

        // Tools are looked up again so that a tool removed or changed since analysis is not run
        // from its old path.
        var current = platform.Find()
            .Where(f => f.SignedByMaker && f.Tool.CanRun)
            .ToList();

        // A non-blank "folder" option is used as given; otherwise a per-PC log path under
        // MakerTools is named with a local-time stamp to the second, so separate runs get separate
        // folders.
        var folder = context.Options.TryGetValue("folder", out var asked) && !string.IsNullOrWhiteSpace(asked)
            ? asked
            : LogPaths.ForThisPc(Path.Combine("MakerTools", DateTime.Now.ToString("yyyyMMdd-HHmmss")));

        // Created before any tool runs so the tool has somewhere to write; an existing folder is
        // left as it is.
        Directory.CreateDirectory(folder);

        var errors = new List<string>();
        var done = new List<string>();

        // The BIOS row never runs on its own; it only sets includeBios on the Install command of
        // its own tool below. A ticked Scan alone never passes BIOS through, since that argument
        // applies to DellApply only.
        foreach (var action in ticked.Where(t => t.Action != MakerToolAction.IncludeBios))
        {
            // Cancellation stops before the next tool. Runs already done stay in the result, and
            // the skipped ones are not added as errors.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // Paths are matched here ignoring case, while the BIOS pairing above compares them
            // exactly.
            var tool = current.FirstOrDefault(f => string.Equals(f.Path, action.Path, StringComparison.OrdinalIgnoreCase));
            if (tool is null)
            {
                errors.Add($"{action.ToolName} is no longer there, or no longer signed by its maker, so it was not run.");
                continue;
            }

            // An install includes BIOS and firmware only when a BIOS row for the same path was
            // ticked; a BIOS tick on another tool has no effect here.
            var arguments = action.Action == MakerToolAction.Scan
                ? MakerToolCommands.DellScan(folder)
                : MakerToolCommands.DellApply(folder,
                    includeBiosAndFirmware: ticked.Any(t => t.Action == MakerToolAction.IncludeBios && t.Path == action.Path));

            // Thirty minutes for a scan and two hours for an install, which also covers a BIOS
            // run.
            var timeout = action.Action == MakerToolAction.Scan ? TimeSpan.FromMinutes(30) : TimeSpan.FromMinutes(120);
            var result = await platform.RunAsync(tool.Path, arguments, timeout, cancellationToken).ConfigureAwait(false);

            context.Logger.Action(
                $"{action.ToolName}: {action.Action}",
                Id,
                $"\"{tool.Path}\" {arguments}",
                result.TimedOut ? "timed out" : result.StartFailed ? "could not start" : "finished",
                result.ExitCode);

            var what = action.Action == MakerToolAction.Scan ? "scan" : "install";

            // Only a timeout or a start failure counts as an error. Any exit code, including a
            // non-zero one, goes into done with its number.
            if (result.TimedOut || result.StartFailed)
            {
                errors.Add($"{action.ToolName} {what} did not finish. Its log is in {folder}.");
            }
            else
            {
                done.Add($"{action.ToolName} {what} finished with code {result.ExitCode}. Its report and log are in {folder}.");
            }
        }

        // ChangesApplied counts tool runs, not rows, so an install with BIOS counts once. The
        // restart warning appears whenever an install was ticked, even if it did not run.
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = done.Count == 0 ? "Nothing was run." : string.Join(" ", done),
            ChangesApplied = done.Count,
            Errors = errors,
            Warnings = ticked.Any(t => t.Action == MakerToolAction.Install)
                ? ["If the maker's tool says a restart is needed, restart when you are ready. Brightfix never restarts the PC by itself."]
                : Array.Empty<string>()
        };
    }

    /// <summary>
    /// Always blocked: the maker's updates cannot be reversed here, and the message points to the
    /// restore point.
    /// </summary>
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken) =>
        Task.FromResult(ExecutionResult.Blocked(Id, "Updates from the maker's tool cannot be undone in Brightfix. Use the restore point."));
}
