/*
 * Windows-only tool module that reads antivirus state and Defender's status and detection history,
 * then turns them into findings, a summary and a plan of definition-update and scan steps. Each
 * planned step carries a DefenderPlan holding the detection list read during analysis, so
 * execution can later tell which detections are new. Execution keeps only ticked steps, orders
 * them through Order, and runs each one as a static WMI method call, with a timeout or progress
 * polling. It stops between steps on cancellation and rereads the history after an online scan.
 * UndoAsync always returns a blocked result.
 */
using System.Management;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Diagnostics;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Modules;

/// <summary>
/// Gets a second opinion from Microsoft Defender: refreshes its virus
/// definitions and runs a quick, full or offline scan, then says what it found.
///
/// It never changes Defender's settings. Scans are read-only (Defender decides
/// what to quarantine) and small updates cannot be undone.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DefenderScanModule : IToolModule, IHasRiskNote
{
    /// <summary>
    /// The WMI namespace that holds Defender's status, detection history and threats.
    /// </summary>
    internal const string DefenderNamespace = @"root\Microsoft\Windows\Defender";

    /// <summary>
    /// Group name for the role, definitions and last-scan findings; AddStatus also uses it as the
    /// label of the first finding.
    /// </summary>
    private const string DefenderGroup = "Microsoft Defender";
    /// <summary>
    /// Default group for detection-history findings; callers of ThreatFindings can pass a different
    /// group.
    /// </summary>
    private const string HistoryGroup = "Past detections";
    /// <summary>
    /// Group shared by the planned steps and the second-opinion finding, so they show together.
    /// </summary>
    private const string ChangesGroup = "Scans";

    /// <summary>Most past detections worth listing.</summary>
    private const int MaxThreatsListed = 15;

    /// <summary>
    /// Internal so other code can reuse the same wording as the planned quick-scan step.
    /// </summary>
    internal const string QuickScanText =
        "Run a quick scan. It checks the places harmful programs usually hide " +
        "and takes about 5 to 15 minutes. You can keep using the computer.";

    internal const string FullScanText =
        "Run a full scan of every file on every drive. It can take an hour or " +
        "more, and the computer may be slower while it runs.";

    /// <summary>
    /// Shown as the step description; OfflineConfirmation is the separate text used for the second
    /// confirmation of this step.
    /// </summary>
    internal const string OfflineScanText =
        "Run Microsoft Defender Offline scan. The computer restarts straight " +
        "away and scans for about 15 minutes before Windows starts again. " +
        "It finds harmful programs that hide while Windows is running. Save " +
        "your work first.";

    /// <summary>
    /// Set as SecondConfirmation on the offline step only, because that step restarts the computer
    /// as soon as it starts.
    /// </summary>
    internal const string OfflineConfirmation =
        "Your computer will restart right away, without waiting for you. Save " +
        "and close everything you have open first. Microsoft Defender then " +
        "scans for about 15 minutes before Windows starts again, and you cannot " +
        "use the computer until it finishes. This cannot be undone or stopped " +
        "once the restart begins.";

    public string Id => "defender-scan";

    public string Name => "Microsoft Defender Scan";

    public ToolCategory Category => ToolCategory.Security;

    public string Description =>
        "Gets a second opinion from Microsoft Defender: updates its virus definitions and runs a " +
        "quick, full or offline scan, then says what it found. It shows past detections and never " +
        "changes Defender's settings.";

    public string RiskNote =>
        "Moderate: scans only look, and Microsoft Defender decides what to quarantine. Updates and " +
        "scans cannot be undone, and the offline scan restarts the computer straight away.";

    public RiskLevel RiskLevel => RiskLevel.Medium;

    /// <summary>
    /// Kept out of the tune-up run, so the module only runs when chosen directly.
    /// </summary>
    public bool IncludeInTuneUp => false;

    /// <summary>
    /// Nothing here records undo data; UndoAsync always answers with a blocked result.
    /// </summary>
    public bool SupportsUndo => false;

    public bool IsAvailable(out string? unavailableReason)
    {
        // Elevation is the only check; a computer without Defender still counts as available and
        // is reported through the Missing role during analysis.
        if (!ElevationService.IsElevated())
        {
            unavailableReason =
                "Microsoft Defender Scan needs to run as administrator to read and start Defender scans.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    // --- Analyze -------------------------------------------------------------

    public async Task<AnalysisResult> AnalyzeAsync(
        ModuleContext context,
        CancellationToken cancellationToken)
    {
        var findings = new List<Finding>();
        var warnings = new List<string>();

        // The progress values 10, 35, 65 and 100 are fixed milestones, not measured work.
        context.Report(Id, "Checking which antivirus is in charge", 10);
        // The token only stops the work before it starts; once AntivirusStatus.Read is running, it
        // runs to the end.
        var picture = await Task.Run(() => AntivirusStatus.Read(context.Logger, Id), cancellationToken)
            .ConfigureAwait(false);

        context.Report(Id, "Reading Microsoft Defender's status", 35);
        // TryQuery returns null on failure, so statusRows can be null as well as empty.
        var statusRows = await Task.Run(
                () => CimQuery.TryQuery("SELECT * FROM MSFT_MpComputerStatus", context.Logger, Id, ns: DefenderNamespace),
                cancellationToken)
            .ConfigureAwait(false);

        // Null both when the query failed and when it returned no rows; RoleOf gets that as its
        // third argument, status != null.
        var status = statusRows?.FirstOrDefault();

        // With a null status, every snapshot field is null, and the later text falls back to
        // "missing", "none" or "unknown".
        var snapshot = ReadSnapshot(status);

        var role = DefenderFacts.RoleOf(snapshot.RunningMode, snapshot.AntivirusEnabled, status != null);
        // Null when no third-party product is active; the notes and summary then use generic
        // wording.
        var other = picture.ActiveThirdParty?.Name;

        context.Report(Id, "Reading past detections", 65);
        // Missing gives an empty list, not null, so no warning is added and the history shows
        // "None" instead of nothing.
        var threats = role == DefenderRole.Missing
            ? []
            : await Task.Run(() => ReadThreats(context.Logger), cancellationToken).ConfigureAwait(false);

        // Null only when the detection query failed. ThreatFindings then adds no history findings,
        // which keeps "could not read" apart from "nothing found".
        if (threats == null)
        {
            warnings.Add("Could not read Microsoft Defender's past detections.");
        }

        AddStatus(findings, role, snapshot, picture, other);
        AddThreats(findings, threats);

        // The plan always gets a non-null list, because DefenderPlan.Before is not nullable.
        var plan = PlanChanges(role, picture.ThirdPartyInCharge, snapshot, threats ?? []);

        // When Defender can scan but is not the antivirus in charge, this note explains why only
        // quick and full scans appear; PlanChanges leaves out the offline step unless
        // CanRunOffline allows it.
        if (DefenderFacts.CanScan(role) && role != DefenderRole.Active)
        {
            findings.Add(new Finding
            {
                Group = ChangesGroup,
                Label = "Scanning as a second opinion",
                Value = "Quick and full scans only",
                Severity = FindingSeverity.Info,
                Note =
                    $"Microsoft Defender can scan while {other ?? "your other antivirus"} " +
                    "stays in charge. If it finds something, check what that antivirus says too. " +
                    "The offline scan is only offered when Defender is the antivirus in charge."
            });
        }

        context.Report(Id, "Done", 100);
        // Summary, findings and plan all come from the same role and snapshot, so they agree with
        // each other.
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = SummaryText(role, snapshot, threats, other),
            Findings = findings,
            Changes = plan,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Each Get call returns null when the property is absent. Age turns the raw day counts into
    /// the nullable ages that AgeText and SignatureSeverity read.
    /// </summary>
    private static DefenderSnapshot ReadSnapshot(global::System.Management.ManagementBaseObject? s) => new(
        s?.GetString("AMRunningMode"),
        s?.GetBool("AntivirusEnabled"),
        s?.GetBool("RealTimeProtectionEnabled"),
        s?.GetDateTime("AntivirusSignatureLastUpdated"),
        DefenderFacts.Age(s?.GetInt64("AntivirusSignatureAge")),
        s?.GetString("AntivirusSignatureVersion"),
        s?.GetDateTime("QuickScanEndTime"),
        DefenderFacts.Age(s?.GetInt64("QuickScanAge")),
        s?.GetDateTime("FullScanEndTime"),
        DefenderFacts.Age(s?.GetInt64("FullScanAge")));

    /// <summary>
    /// Detection history: one <c>MSFT_MpThreatDetection</c> per scan result per
    /// file, joined to <c>MSFT_MpThreat</c> for the threat's name. Returns
    /// <c>null</c> if Defender refused to answer.
    /// </summary>
    private IReadOnlyList<ThreatRecord>? ReadThreats(ActionLogger logger)
    {
        // The detection query decides success. If it fails, the whole history is unreadable and
        // the method returns null.
        var detections = CimQuery.TryQuery(
            "SELECT * FROM MSFT_MpThreatDetection",
            logger,
            Id,
            ns: DefenderNamespace);

        // Returning null here, instead of an empty list, is what makes AnalyzeAsync add its
        // warning and ExecuteAsync report that scan results could not be read.
        if (detections == null)
        {
            return null;
        }

        // A failed threat-name query becomes an empty list, so detections are still returned with
        // the fallback name "Threat N".
        var threatRows = CimQuery.TryQuery(
            "SELECT * FROM MSFT_MpThreat",
            logger,
            Id,
            ns: DefenderNamespace) ?? [];

        // Index of threat rows by ThreatID for the join below; rows without an ID cannot be joined
        // and are left out.
        var byId = new Dictionary<long, global::System.Management.ManagementBaseObject>();
        foreach (var n in threatRows)
        {
            var id = n.GetInt64("ThreatID");
            if (id != null)
            {
                // TryAdd keeps the first row when two share an ID, instead of throwing on the
                // duplicate key.
                byId.TryAdd(id.Value, n);
            }
        }

        var records = new List<ThreatRecord>();
        foreach (var d in detections)
        {
            // A detection without ThreatID uses 0; it then finds a name only if a threat row also
            // has ID 0, and otherwise is named "Threat 0".
            var threatId = d.GetInt64("ThreatID") ?? 0;
            byId.TryGetValue(threatId, out var threat);

            IReadOnlyList<string> resources;
            try
            {
                // A missing or non-array Resources value becomes an empty list, and a property
                // that WMI cannot read is caught below, so one odd row does not lose the whole
                // history.
                resources = d["Resources"] as string[] ?? [];
            }
            catch (ManagementException)
            {
                resources = [];
            }

            // Detection time is converted to UTC here; ThreatFindings converts it back to local
            // time for display, and NewSince compares it with the UTC scan start.
            records.Add(
                new ThreatRecord(
                    threatId,
                    threat?.GetString("ThreatName") ?? $"Threat {threatId}",
                    threat?.GetInt32("SeverityID") ?? 0,
                    d.GetDateTime("InitialDetectionTime")?.ToUniversalTime(),
                    d.GetInt32("ThreatStatusID") ?? 0,
                    d.GetBool("ActionSuccess"),
                    resources,
                    threat?.GetBool("IsActive")));
        }

        // Newest first; detections without a time sort as DateTime.MinValue and so end up last.
        // This order is what the 15-item cap keeps.
        return
        [
            .. records.OrderByDescending(t => t.DetectedUtc ?? DateTime.MinValue)
        ];
    }

    private static void AddStatus(
        List<Finding> findings,
        DefenderRole role,
        DefenderSnapshot s,
        AntivirusPicture picture,
        string? other)
    {
        // The role finding is always added, even for roles that cannot scan. Off is a Problem only
        // when no third-party product is in charge; otherwise Off is just Info.
        findings.Add(
            new Finding
            {
                Group = DefenderGroup,
                Label = DefenderGroup,
                Value = DefenderFacts.RoleValue(role),
                Severity = role switch
                {
                    DefenderRole.Active => FindingSeverity.Good,
                    DefenderRole.Off when !picture.ThirdPartyInCharge => FindingSeverity.Problem,
                    DefenderRole.Unknown => FindingSeverity.Warning,
                    _ => FindingSeverity.Info
                },
                Note = DefenderFacts.RoleNote(role, other),
                Detail = $"MSFT_MpComputerStatus AMRunningMode={s.RunningMode ?? "missing"}, " +
                         $"AntivirusEnabled={(s.AntivirusEnabled?.ToString() ?? "missing")}, " +
                         $"RealTimeProtectionEnabled={(s.RealTimeProtection?.ToString() ?? "missing")}. " +
                         $"Security Center: {(picture.Readable ? string.Join(", ", picture.Products.Select(p => $"{p.Name} (state 0x{p.State:X6})")) : "not readable")}"
            });

        // Definitions and last-scan findings only make sense when Defender can scan, so other
        // roles stop after the role finding.
        if (!DefenderFacts.CanScan(role))
        {
            return;
        }

        findings.Add(
            new Finding
            {
                Group = DefenderGroup,
                Label = "Virus definitions",
                Value = $"Updated {DefenderFacts.AgeText(s.SignatureAgeDays, "at an unknown time").ToLowerInvariant()}",
                Severity = DefenderFacts.SignatureSeverity(s.SignatureAgeDays),
                Note = s.SignatureAgeDays is > 2
                    ? "Defender's list of known threats is out of date. Updating it is the first step below."
                    : "Defender's list of known threats.",
                Detail = $"AntivirusSignatureVersion={s.SignatureVersion ?? "missing"}, " +
                         $"AntivirusSignatureLastUpdated={s.SignaturesUpdated?.ToString("u") ?? "missing"}"
            });

        // With a null age, "Never" is shown, so a snapshot that could not be read also shows
        // "Never".
        findings.Add(
            new Finding
            {
                Group = DefenderGroup,
                Label = "Last quick scan",
                Value = DefenderFacts.AgeText(s.QuickScanAgeDays, "Never"),
                Detail = $"QuickScanEndTime={s.QuickScanEnd?.ToString("u") ?? "none"}"
            });

        findings.Add(
            new Finding
            {
                Group = DefenderGroup,
                Label = "Last full scan",
                Value = DefenderFacts.AgeText(s.FullScanAgeDays, "Never"),
                Detail = $"FullScanEndTime={s.FullScanEnd?.ToString("u") ?? "none"}"
            });
    }

    /// <summary>
    /// The detection history as findings, most recent first. Shared with the
    /// post-scan check so a scan's own results look the same as the history.
    /// </summary>
    internal static IReadOnlyList<Finding> ThreatFindings(
        IReadOnlyList<ThreatRecord>? threats,
        string group = HistoryGroup)
    {
        // Only a null list yields no findings; an empty list yields the single "None" finding.
        var findings = new List<Finding>();

        if (threats == null)
        {
            return findings;
        }

        if (threats.Count == 0)
        {
            findings.Add(
                new Finding
                {
                    Group = group,
                    Label = "Threats found before",
                    Value = "None",
                    Severity = FindingSeverity.Good
                });

            return findings;
        }

        // At most MaxThreatsListed entries. For example, 20 detections give 15 findings plus an
        // "Older detections: 5 more" line.
        foreach (var t in threats.Take(MaxThreatsListed))
        {
            findings.Add(
                new Finding
                {
                    Group = group,
                    Label = t.Name,
                    Value = DefenderFacts.StatusWord(t.StatusId),
                    Severity = DefenderFacts.ThreatSeverity(t),
                    Note =
                        (t.DetectedUtc == null ? "" : $"Found {t.DetectedUtc.Value.ToLocalTime():MMM d, yyyy}. ") +
                        $"Severity: {DefenderFacts.SeverityWord(t.SeverityId)}." +
                        (DefenderFacts.NeedsAttention(t)
                            ? " Open Windows Security, Protection history, to deal with it, or run a full or offline scan."
                            : ""),
                    Detail = $"ThreatID={t.ThreatId}, ThreatStatusID={t.StatusId}, ActionSuccess={t.ActionSuccess?.ToString() ?? "missing"}, " +
                             $"IsActive={t.IsActive?.ToString() ?? "missing"}" +
                             (t.Resources.Count > 0 ? $", Resources: {string.Join("; ", t.Resources.Take(3).Select(r => CrashEvidence.Shorten(r, 160)))}" : "")
                });
        }

        if (threats.Count > MaxThreatsListed)
        {
            findings.Add(
                new Finding
                {
                    Group = group,
                    Label = "Older detections",
                    Value = $"{threats.Count - MaxThreatsListed} more"
                });
        }

        return findings;
    }

    /// <summary>
    /// The analysis view always uses the default history group.
    /// </summary>
    private static void AddThreats(List<Finding> findings, IReadOnlyList<ThreatRecord>? threats) =>
        findings.AddRange(ThreatFindings(threats));

    internal static string SummaryText(
        DefenderRole role,
        DefenderSnapshot s,
        IReadOnlyList<ThreatRecord>? threats,
        string? other)
    {
        // A null history counts as zero unresolved detections, so no attention sentence is added.
        var unresolved = threats?.Count(DefenderFacts.NeedsAttention) ?? 0;
        var attention = unresolved > 0
            ? $" {Words.Count(unresolved, "past detection needs", "past detections need")} attention."
            : "";

        // Only the Active, Passive and EdrBlock roles mention the attention count; Off, Missing
        // and the fallback do not.
        return role switch
        {
            DefenderRole.Active =>
                $"Microsoft Defender is in charge. Definitions updated {DefenderFacts.AgeText(s.SignatureAgeDays, "at an unknown time").ToLowerInvariant()}.{attention}",

            DefenderRole.Passive or DefenderRole.EdrBlock =>
                $"{other ?? "Another antivirus"} is in charge. Microsoft Defender can still scan as a second opinion.{attention}",

            DefenderRole.Off =>
                "Microsoft Defender is switched off, so it cannot scan. Security Sweep can turn it back on if nothing else protects this computer.",

            DefenderRole.Missing => "Microsoft Defender is not available on this computer.",

            _ => "Could not tell whether Microsoft Defender is running, so no scan is offered."
        };
    }

    // --- Plan ----------------------------------------------------------------

    internal static IReadOnlyList<PlannedChange> PlanChanges(
        DefenderRole role,
        bool thirdPartyInCharge,
        DefenderSnapshot s,
        IReadOnlyList<ThreatRecord> before)
    {
        // Roles that cannot scan get no steps at all, not even a definitions update.
        if (!DefenderFacts.CanScan(role))
        {
            return [];
        }

        // All steps share the same Before list, so ExecuteAsync can read it from whichever step is
        // ticked first.
        var planned = new List<PlannedChange>
        {
            new()
            {
                // Step order here is only display order; execution order comes from Order, not
                // from this list.
                Kind = ChangeKind.ProcessCommand,
                Group = ChangesGroup,
                Description =
                    "Update Defender's virus definitions, so the scan knows about the newest threats. " +
                    "Takes a minute or two.",
                Target = $"MSFT_MpSignature.Update ({DefenderNamespace})",
                Risk = RiskLevel.Low,
                IsReversible = false,
                Selected = true,
                State = new DefenderPlan(DefenderStep.UpdateSignatures, before)
            },
            new()
            {
                Kind = ChangeKind.ProcessCommand,
                Group = ChangesGroup,
                Description = QuickScanText,
                Target = $"MSFT_MpScan.Start ScanType=1 ({DefenderNamespace})",
                Risk = RiskLevel.Low,
                IsReversible = false,
                Selected = false,
                Suggested = s.QuickScanAgeDays is null or > 7,
                State = new DefenderPlan(DefenderStep.QuickScan, before)
            },
            new()
            {
                Kind = ChangeKind.ProcessCommand,
                Group = ChangesGroup,
                Description = FullScanText,
                Target = $"MSFT_MpScan.Start ScanType=2 ({DefenderNamespace})",
                Risk = RiskLevel.Medium,
                IsReversible = false,
                Selected = false,
                Suggested = before.Any(DefenderFacts.NeedsAttention),
                State = new DefenderPlan(DefenderStep.FullScan, before)
            }
        };

        // The offline step is added only when CanRunOffline allows it for this role and
        // third-party state.
        if (DefenderFacts.CanRunOffline(role, thirdPartyInCharge))
        {
            planned.Add(
                new PlannedChange
                {
                    Kind = ChangeKind.ProcessCommand,
                    Group = ChangesGroup,
                    Description = OfflineScanText,
                    Target = $"MSFT_MpWDOScan.Start ({DefenderNamespace})",
                    Risk = RiskLevel.High,
                    SecondConfirmation = OfflineConfirmation,
                    IsReversible = false,
                    Selected = false,
                    State = new DefenderPlan(DefenderStep.OfflineScan, before)
                });
        }

        return planned;
    }

    /// <summary>
    /// The declared order is the run order: Order sorts by the numeric value, so UpdateSignatures
    /// (0) runs before scans and OfflineScan (3) runs last.
    /// </summary>
    internal enum DefenderStep
    {
        UpdateSignatures,
        QuickScan,
        FullScan,
        OfflineScan
    }

    /// <summary>
    /// Before is the detection history from analysis, taken as the baseline when ExecuteAsync
    /// compares the history after a scan.
    /// </summary>
    internal sealed record DefenderPlan(
        DefenderStep Step,
        IReadOnlyList<ThreatRecord> Before);

    // --- Execute -------------------------------------------------------------

    /// <summary>
    /// Order the ticked steps run in, each at most once. Definitions first so a
    /// following scan uses them; the offline scan last, because it restarts the
    /// computer before the app could act on anything afterwards.
    /// </summary>
    internal static IReadOnlyList<DefenderStep> Order(IEnumerable<DefenderStep> ticked)
    {
        // The set removes duplicates, so each step runs at most once.
        var set = ticked.ToHashSet();

        // A full scan covers everything the quick scan checks, so running both
        // just takes longer. Keep the full one.
        if (set.Contains(DefenderStep.FullScan))
        {
            set.Remove(DefenderStep.QuickScan);
        }

        // Example: ticked {OfflineScan, QuickScan, UpdateSignatures, FullScan} becomes
        // UpdateSignatures, FullScan, OfflineScan.
        return [.. set.OrderBy(s => (int)s)];
    }

    public async Task<ExecutionResult> ExecuteAsync(
        ModuleContext context,
        AnalysisResult analysis,
        CancellationToken cancellationToken)
    {
        // Only ticked changes whose State is a DefenderPlan count; anything else in the plan is
        // ignored.
        var ticked = analysis.Changes.Where(c => c.Selected && c.State is DefenderPlan).ToList();
        if (ticked.Count == 0)
        {
            return new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = true,
                Summary = "Nothing was ticked, so nothing ran."
            };
        }

        // Every plan from PlanChanges holds the same Before list, so the first ticked one is
        // enough.
        var before = ((DefenderPlan)ticked[0].State!).Before;
        var steps = Order(ticked.Select(c => ((DefenderPlan)c.State!).Step));

        var warnings = new List<string>();
        var errors = new List<string>();
        var done = new List<string>();
        var applied = 0;
        // Example: ticking update, quick and full gives 3 ticked and 2 steps, so skipped is 1 and
        // the quick-scan warning is added.
        var skipped = ticked.Count - steps.Count;

        // Set by the first scan step, not at the start of the method, so detections found during
        // the definitions update are not counted as scan results.
        DateTime? scanStartUtc = null;
        var offlineStarted = false;

        if (skipped > 0)
        {
            warnings.Add("The quick scan was skipped because the full scan covers everything it checks.");
        }

        for (var i = 0; i < steps.Count; i++)
        {
            // Cancellation is checked before each step; once a step is running, its own wait
            // handles cancellation.
            if (cancellationToken.IsCancellationRequested)
            {
                return Stopped(done, applied, warnings, errors);
            }

            StepResult result;

            switch (steps[i])
            {
                case DefenderStep.UpdateSignatures:
                {
                    context.Report(Id, "Updating virus definitions", 100.0 * i / steps.Count);

                    result = await RunMethodAsync(
                            "MSFT_MpSignature",
                            "Update",
                            null,
                            "Update-MpSignature",
                            context,
                            TimeSpan.FromMinutes(15),
                            cancellationToken)
                        .ConfigureAwait(false);

                    // A failed update is only a warning, so Succeeded can still be true; failed
                    // scans and a failed offline start go into errors.
                    if (result.Finished)
                    {
                        applied++;
                        done.Add("updated the virus definitions");
                    }
                    else if (!result.Cancelled)
                    {
                        warnings.Add($"Could not update the virus definitions ({result.Message}). Scans still use the definitions already there.");
                    }

                    break;
                }

                case DefenderStep.QuickScan:
                case DefenderStep.FullScan:
                {
                    // With ??=, the time of the first scan is kept; since Order drops the quick
                    // scan when a full scan is ticked, at most one online scan runs.
                    scanStartUtc ??= DateTime.UtcNow;

                    var kind = steps[i] == DefenderStep.QuickScan
                        ? DefenderScanKind.Quick
                        : DefenderScanKind.Full;

                    result = await RunScanAsync(kind, context, i, steps.Count, cancellationToken)
                        .ConfigureAwait(false);

                    if (result.Finished)
                    {
                        applied++;
                        done.Add(kind == DefenderScanKind.Quick ? "ran a quick scan" : "ran a full scan");
                    }
                    else if (!result.Cancelled)
                    {
                        errors.Add($"The {(kind == DefenderScanKind.Quick ? "quick" : "full")} scan did not finish ({result.Message}).");
                    }

                    break;
                }

                // OfflineScan is the only value left after the other cases.
                default:
                {
                    context.Report(Id, "Starting Microsoft Defender Offline scan", 100.0 * i / steps.Count);

                    result = await RunMethodAsync(
                            "MSFT_MpWDOScan",
                            "Start",
                            null,
                            "Start-MpWDOScan",
                            context,
                            TimeSpan.FromMinutes(5),
                            cancellationToken)
                        .ConfigureAwait(false);

                    // This records only that Defender accepted the request; the restart and the
                    // scan itself happen outside the app.
                    if (result.Finished)
                    {
                        applied++;
                        offlineStarted = true;
                    }
                    else if (!result.Cancelled)
                    {
                        errors.Add($"Microsoft Defender Offline scan could not start ({result.Message}).");
                    }

                    break;
                }
            }

            // A cancelled step ends the run at once; later steps, including an offline scan, are
            // not started.
            if (result.Cancelled)
            {
                return Stopped(done, applied, warnings, errors);
            }
        }

        // What a scan found, after it is over. The online scans have not restarted
        // the computer at this point, so the history has it.
        var threatsText = string.Empty;

        // The history is reread only when an online scan finished: "ran a quick scan" and "ran a
        // full scan" contain "scan", while "updated the virus definitions" does not.
        if (scanStartUtc != null && done.Any(d => d.Contains("scan", StringComparison.Ordinal)))
        {
            var start = scanStartUtc.Value;

            context.Report(Id, "Checking what the scan found", 98);
            // Uses CancellationToken.None, so a cancel request that arrives at this point does not
            // skip reading the finished scan's results.
            var after = await Task.Run(() => ReadThreats(context.Logger), CancellationToken.None)
                .ConfigureAwait(false);

            if (after == null)
            {
                warnings.Add("Could not read what the scan found. Windows Security, Protection history, shows it.");
            }
            else
            {
                // NewSince compares the analysis-time list, the fresh list and the scan start
                // time; only its result is shown, and it is also logged as a count.
                var newThreats = DefenderFacts.NewSince(before, after, start);
                context.Logger.Info($"New detections after the scan: {newThreats.Count}", Id);

                // Names are listed without duplicates, ignoring case, with at most three shown by
                // Words.List.
                threatsText = newThreats.Count == 0
                    ? " Microsoft Defender found nothing new."
                    : $" Microsoft Defender found {Words.Count(newThreats.Count, "new threat", "new threats")}: {Words.List(newThreats.Select(t => t.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), 3)}. Open Windows Security, Protection history, to see what it did.";
            }
        }

        // Three cases: nothing done and no offline start gives "Nothing finished."; only the
        // offline start gives an empty start, filled in by the offline sentence below; otherwise a
        // sentence lists what was done.
        var summary = done.Count == 0 && !offlineStarted
            ? "Nothing finished."
            : done.Count == 0
                ? ""
                : Words.Sentence("Brightfix " + Words.List(done, 4));

        summary += threatsText;

        if (offlineStarted)
        {
            summary += " Microsoft Defender Offline scan is starting. The computer will restart in a moment.";
        }

        // Trimming removes the leading space left when threatsText or the offline sentence follows
        // an empty start.
        summary = (summary.Trim() + " Updates and scans cannot be undone.").Trim();

        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = summary,
            ChangesApplied = applied,
            ChangesSkipped = skipped,
            Warnings = warnings,
            Errors = errors,
            RestartsNow = offlineStarted
        };
    }

    /// <summary>
    /// Used for both cancellation paths; it keeps the counts and messages gathered so far but sets
    /// no ChangesSkipped.
    /// </summary>
    private ExecutionResult Stopped(List<string> done, int applied, List<string> warnings, List<string> errors) =>
        new()
        {
            ModuleId = Id,
            Succeeded = false,
            WasCancelled = true,
            Summary =
                "Stopped. " +
                (done.Count > 0 ? Words.Sentence("Brightfix " + Words.List(done, 4)) + " " : "") +
                "Nothing that ran can be undone, and nothing needs to be.",
            ChangesApplied = applied,
            Warnings = warnings,
            Errors = errors
        };

    /// <summary>
    /// Cancelled is only ever true together with Finished false; Message is shown in warnings and
    /// errors.
    /// </summary>
    private sealed record StepResult(bool Finished, bool Cancelled, string? Message);

    /// <summary>
    /// Call a static WMI method and read <c>ReturnValue</c>.
    ///
    /// The call is wrapped in a task so it can be abandoned rather than blocking
    /// the app: if it does not answer within <paramref name="timeout"/> the user
    /// is told what is still happening instead of staring at a frozen window.
    /// </summary>
    private async Task<StepResult> RunMethodAsync(
        string className,
        string method,
        Action<global::System.Management.ManagementBaseObject>? fill,
        string sameAs,
        ModuleContext context,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // The WMI call runs on the thread pool so it can be left running while this method returns
        // after a timeout or cancellation.
        var call = Task.Run(() => InvokeStatic(className, method, fill));

        // Passing the token to Task.Delay makes the delay end at once on cancellation, so WhenAny
        // returns early instead of waiting out the timeout.
        var finished = await Task.WhenAny(call, Task.Delay(timeout, cancellationToken))
            .ConfigureAwait(false);

        var command = $"{DefenderNamespace} {className}.{method} (same as {sameAs})";

        if (finished != call)
        {
            // The abandoned call keeps running; Observe reads any later exception so it is not
            // left unobserved.
            Observe(call);
            var cancelled = cancellationToken.IsCancellationRequested;

            context.Logger.Action(
                $"Stopped waiting for Microsoft Defender ({className}.{method})",
                Id,
                command,
                cancelled ? "Cancelled by the person" : $"No answer after {timeout.TotalMinutes:N0} minutes",
                -1);

            return new StepResult(false, cancelled, cancelled ? "cancelled" : "Microsoft Defender did not answer in time");
        }

        // At this point the call has already completed, so the await returns at once with its
        // tuple.
        var (result, error) = await call.ConfigureAwait(false);

        // An error message from InvokeStatic takes priority over the text for the return value.
        var outcome = error ?? DefenderFacts.ResultText(result);

        context.Logger.Action(
            $"Asked Microsoft Defender: {className}.{method}",
            Id,
            command,
            outcome,
            (int?)result ?? -1);

        // Success needs both a zero ReturnValue and no caught exception; a null ReturnValue also
        // counts as failure.
        return new StepResult(result == 0 && error == null, false, outcome);
    }

    /// <summary>
    /// Run a scan. The WMI call does not return until the scan is over, so this
    /// waits for it in the background and meanwhile reports how long it has taken.
    /// </summary>
    private async Task<StepResult> RunScanAsync(
        DefenderScanKind kind,
        ModuleContext context,
        int index,
        int count,
        CancellationToken cancellationToken)
    {
        var word = kind == DefenderScanKind.Quick ? "Quick scan" : "Full scan";
        // Typical durations only drive the estimated progress bar; they never stop the scan.
        var typical = kind == DefenderScanKind.Quick ? TimeSpan.FromMinutes(10) : TimeSpan.FromMinutes(60);

        // A quick scan takes minutes, so three hours means something has gone
        // wrong. A full scan legitimately takes an hour or two and sometimes
        // longer; the person has asked for it, so give it most of a day.
        var limit = kind == DefenderScanKind.Quick ? TimeSpan.FromHours(3) : TimeSpan.FromHours(12);

        // The command text is only for the log; the actual call is made below through
        // InvokeStatic.
        var command = $"{DefenderNamespace} MSFT_MpScan.Start ScanType={(byte)kind} (same as Start-MpScan -ScanType {(kind == DefenderScanKind.Quick ? "QuickScan" : "FullScan")})";

        var started = DateTime.UtcNow;

        context.Logger.Info($"{word} starting", Id);
        context.Report(Id, $"{word} starting", 100.0 * index / count);

        // ScanType is set on the method's input parameters before the call, using the same byte
        // value as in the logged command.
        var call = Task.Run(() =>
            InvokeStatic("MSFT_MpScan", "Start", parameters => parameters["ScanType"] = (byte)kind));

        // Wakes at least every 5 seconds to update the elapsed-time report and check for
        // cancellation or the time limit, until the call completes.
        while (!call.IsCompleted)
        {
            await Task.WhenAny(call, Task.Delay(TimeSpan.FromSeconds(5), cancellationToken))
                .ConfigureAwait(false);

            if (call.IsCompleted)
            {
                break;
            }

            var elapsed = DateTime.UtcNow - started;

            // Either condition asks Defender to cancel the scan; the result still tells the two
            // apart, because only a person's cancel sets Cancelled.
            if (cancellationToken.IsCancellationRequested || elapsed > limit)
            {
                var cancelled = cancellationToken.IsCancellationRequested;

                // The cancel runs before giving up on the call, so Defender is asked to stop
                // instead of going on in the background.
                await CancelScanAsync(context).ConfigureAwait(false);
                Observe(call);

                context.Logger.Action(
                    $"{word} stopped",
                    Id,
                    command,
                    cancelled ? "Cancelled by the person" : $"Still running after {limit.TotalHours:N0} hours",
                    -1);

                return new StepResult(false, cancelled, cancelled ? "cancelled" : "it ran far longer than expected and was stopped");
            }

            // Nothing in WMI says how far through the scan Defender is, so this
            // is honest about being an estimate: it fills towards the typical
            // time and holds just short of it until the scan actually finishes.
            var fraction = Math.Min(0.95, elapsed.TotalSeconds / typical.TotalSeconds);
            var minutes = (int)elapsed.TotalMinutes;

            context.Report(
                Id,
                $"{word} running, {(minutes < 1 ? "under a minute" : Words.Count(minutes, "minute", "minutes"))} so far",
                100.0 * (index + fraction) / count);
        }

        // Reached only after the loop saw the call complete, so this await does not block.
        var (result, error) = await call.ConfigureAwait(false);
        var outcome = error ?? DefenderFacts.ResultText(result);

        context.Logger.Action(
            $"{word} finished",
            Id,
            command,
            $"{outcome} after {(DateTime.UtcNow - started).TotalMinutes:N1} minutes",
            (int?)result ?? -1);

        return new StepResult(result == 0 && error == null, false, outcome);
    }

    /// <summary>
    /// Stop a scan Defender was asked to run. <c>MpCmdRun.exe -Scan -Cancel</c>
    /// is what <c>Stop-MpScan</c> calls, and it exists on every Windows 10 and 11.
    /// If the executable cannot be found, Defender is left to finish on its own.
    /// </summary>
    private async Task CancelScanAsync(ModuleContext context)
    {
        // Builds the path under the Program Files folder; nothing else is searched if it is not
        // there.
        var mpCmdRun = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Windows Defender",
            "MpCmdRun.exe");

        if (!File.Exists(mpCmdRun))
        {
            context.Logger.Warning(
                "Could not find MpCmdRun.exe to stop the scan. It will finish by itself.",
                Id,
                mpCmdRun);

            return;
        }

        // Waits at most two minutes for the cancel command; its result is not checked here.
        await ProcessRunner.RunAsync(
                mpCmdRun,
                "-Scan -Cancel",
                context.Logger,
                Id,
                timeout: TimeSpan.FromMinutes(2))
            .ConfigureAwait(false);
    }

    // --- Undo ----------------------------------------------------------------

    public Task<ExecutionResult> UndoAsync(
        ModuleContext context,
        UndoToken token,
        CancellationToken cancellationToken) =>
        Task.FromResult(
            ExecutionResult.Blocked(
                Id,
                "Microsoft Defender Scan has nothing to undo: updating definitions and scanning do not " +
                "change your settings, and Microsoft Defender decides what to quarantine. Windows " +
                "Security, Protection history, can restore a quarantined file."));

    // --- WMI -----------------------------------------------------------------

    /// <summary>
    /// Read <c>ReturnValue</c> from a method result, or <c>null</c> if there is
    /// no result or WMI cannot provide the property.
    /// </summary>
    private static object? ReadReturnValue(
        global::System.Management.ManagementBaseObject? output)
    {
        // A null output from InvokeMethod gives null, which ReturnValueFrom receives as is.
        if (output == null)
        {
            return null;
        }

        try
        {
            return output["ReturnValue"];
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    /// <summary>
    /// Invoke a method on a Defender CIM class and return its <c>ReturnValue</c>.
    ///
    /// Only a <c>ManagementException</c> means WMI answered with an HRESULT. A
    /// <c>InvalidCastException</c> while reading the result is a different
    /// failure and must never be reported as the underlying WMI error.
    /// </summary>
    private static (uint? Result, string? Error) InvokeStatic(
        string className,
        string method,
        Action<global::System.Management.ManagementBaseObject>? fill)
    {
        try
        {
            // A new scope is connected for each call, so no connection state is kept between
            // steps.
            var scope = new ManagementScope(DefenderNamespace);
            scope.Connect();

            using var wmiClass = new ManagementClass(scope, new ManagementPath(className), null);
            // Input parameters are only fetched when there is something to fill; otherwise
            // InvokeMethod gets null and the method runs with no inputs.
            using var parameters = fill == null ? null : wmiClass.GetMethodParameters(method);

            if (parameters != null)
            {
                fill(parameters);
            }

            using var result = wmiClass.InvokeMethod(method, parameters, null);

            // ReturnValueFrom converts the raw property to a uint; a bad cast or overflow there is
            // caught by the last handler.
            return (DefenderFacts.ReturnValueFrom(ReadReturnValue(result)), null);
        }
        catch (ManagementException ex)
        {
            // The WMI status code becomes the result as well, so StepResult sees it as non-zero
            // and not finished.
            return ((uint)ex.ErrorCode, $"WMI error 0x{(uint)ex.ErrorCode:X8}");
        }
        catch (UnauthorizedAccessException)
        {
            return (null, "access was denied");
        }
        catch (COMException ex)
        {
            // Any other COM failure gives its HRESULT as the result, also as eight hex digits in
            // the message.
            return ((uint)ex.HResult, $"error 0x{ex.HResult:X8}");
        }
        catch (Exception ex) when (ex is InvalidCastException or OverflowException or ArgumentException)
        {
            return (null, ex.GetType().Name);
        }
    }

    /// <summary>
    /// The continuation reads t.Exception, which marks a faulted abandoned task as observed, so its
    /// exception is not raised later as an unobserved task exception.
    /// </summary>
    private static void Observe(Task task) => task.ContinueWith(
        static t => t.Exception,
        TaskScheduler.Default);
}
