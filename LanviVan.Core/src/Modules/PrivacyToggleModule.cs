/*
 * Reads and changes a fixed set of per-person registry values that hide Windows suggestions, tips
 * and promoted content, always through paths resolved by UserContext for the signed-in person
 * rather than the elevated account. AnalyzeAsync compares each entry of Toggles against its
 * private value and offers an unselected PlannedChange for those still on, tagged with a
 * ToggleTarget holding the toggle's Key. ExecuteAsync maps the selected keys back to Toggles,
 * exports every affected key before writing, records each old value and returns an UndoToken whose
 * JSON payload lists them. UndoAsync reads that payload, exports the keys again, then writes back
 * or deletes each recorded value.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using Microsoft.Win32;

using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Modules;

/// <summary>
/// Turns off the things Windows volunteers about you: the suggestions, the tips, the
/// advertising ID, the offers belonging to other people.
///
/// <para>
/// They are all per-person settings, and this tool is run elevated, which is to say as
/// somebody else. Every registry path in this file is worked out through
/// <see cref="UserContext"/> first. Writing to <c>HKCU</c> while elevated writes into the
/// administrator's own settings and nothing the person at the desk would ever see.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PrivacyToggleModule : IToolModule
{
    /// <summary>
    /// Where Windows keeps, per person, the switches for the suggestions and promoted
    /// content it shows.
    /// </summary>
    private const string ContentDelivery =
        @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";

    /// <summary>
    /// The module Id stamped on every result, backup export, log entry and undo token this class
    /// produces.
    /// </summary>
    public string Id => "privacy-toggles";
    public string Name => "Privacy Settings";
    public ToolCategory Category => ToolCategory.Privacy;
    public string Description =>
        "Turns off the suggestions, tips and personalised ads Windows shows you. Nothing here " +
        "affects how well the computer works, and every change can be undone.";
    public RiskLevel RiskLevel => RiskLevel.Medium;
    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => true;

    /// <summary>
    /// Availability depends only on elevation; the reason text is set whenever false is returned
    /// and cleared otherwise.
    /// </summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "Privacy Settings needs to run as administrator.";
            return false;
        }
        unavailableReason = null;
        return true;
    }

    // ------------------------------------------------------------------ reading

    private static int? ReadValue(InteractiveUser user, string subKey, string name)
    {
        // A missing key, a value that is not a 32-bit integer and any exception all come back as
        // null, which the caller treats as "not private".
        try
        {
            using var key = UserContext.OpenSubKey(user, subKey, RegistryView.Default);
            return key?.GetValue(name) as int?;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True only when every value name reads exactly PrivateValue; for the three-value Settings
    /// toggle, values of 0, 0 and missing give false, so that toggle is still planned.
    /// </summary>
    private static bool IsAlreadyPrivate(InteractiveUser user, PrivacyToggle toggle)
        => toggle.ValueNames.All(n => ReadValue(user, toggle.SubKey, n) == toggle.PrivateValue);

    // ------------------------------------------------------------- analysis

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var findings = new List<Finding>();
        var changes = new List<PlannedChange>();
        var warnings = new List<string>();

        // The "Signed in" finding is added before the usability check, so even a blocked result
        // shows whose account was looked at.
        var user = UserContext.Resolve(context.Logger);

        findings.Add(new Finding
        {
            Group = "Whose settings these are",
            Label = "Signed in",
            Value = user.AccountName,
            Severity = FindingSeverity.Info,
            Detail = user.Description,
        });

        // A blocked result carries no changes, so nothing can be selected or executed from it.
        if (!user.IsUsable)
        {
            return new AnalysisResult
            {
                ModuleId = Id,
                Summary = "Could not work out whose settings to change.",
                Findings = findings,
                BlockedReason =
                    "These are per-person settings, and this tool could not reach the signed-in person's own " +
                    "settings. Run it while they are signed in.",
            };
        }

        // Counted only to add the "already off" tail to the summary.
        int alreadyPrivate = 0;

        for (int i = 0; i < Toggles.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var toggle = Toggles[i];
            // Progress is spread over 0 to 90 and "Done" reports 100; with six toggles the third
            // check reports 45.
            context.Report(Id, $"Checking {toggle.Label}", (i + 1) * 90.0 / Toggles.Count);

            bool alreadyOff = IsAlreadyPrivate(user, toggle);
            if (alreadyOff) alreadyPrivate++;

            findings.Add(new Finding
            {
                Group = "Settings",
                Label = toggle.Label,
                Value = alreadyOff ? "Already off" : "On",
                Severity = alreadyOff ? FindingSeverity.Positive : FindingSeverity.Info,
                Detail = $"{user.RegistryPrefix}\\{toggle.SubKey}  ({string.Join(", ", toggle.ValueNames)})",
            });

            // Nothing is planned for a toggle that is already off.
            if (alreadyOff) continue;

            // Selected is false, so nothing is written until the caller picks it; State carries
            // just the toggle Key, which ExecuteAsync looks up in Toggles again.
            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.RegistryWrite,
                Description = $"Turn off {LowerFirst(toggle.Label)}. {toggle.Explanation}",
                Target = $"{user.RegistryPrefix}\\{toggle.SubKey}",
                IsReversible = true,
                Selected = false,
                State = new ToggleTarget(toggle.Key),
            });
        }

        context.Report(Id, "Done", 100);
        // All the reads above are synchronous; awaiting a completed task does not yield.
        await Task.CompletedTask;

        if (changes.Count > 0)
            warnings.Add("Some of these take effect straight away and some after the next sign in. Nothing here needs a restart.");

        // With six toggles and two already off the summary reads "4 of 6 are still on. 2 already
        // off."
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = changes.Count == 0
                ? "All of these are already switched off."
                : $"{changes.Count} of {Toggles.Count} are still on." +
                  (alreadyPrivate > 0 ? $" {alreadyPrivate} already off." : ""),
            Findings = findings,
            Changes = changes,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Lowercases just the first character so a label reads inside a sentence: "Personalised ads"
    /// gives "Turn off personalised ads."; null or empty comes back unchanged.
    /// </summary>
    internal static string LowerFirst(string label)
        => string.IsNullOrEmpty(label) ? label : char.ToLowerInvariant(label[0]) + label[1..];

    // ------------------------------------------------------------ execution

    public async Task<ExecutionResult> ExecuteAsync(
        ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // Changes of any other kind, or left unselected, are ignored here.
        var selected = analysis.Changes.Where(c => c.Selected && c.State is ToggleTarget).ToList();

        if (selected.Count == 0)
        {
            return new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = true,
                Summary = "Nothing was selected, so nothing was changed.",
            };
        }

        // The person is resolved again rather than carried over from analysis, so a run blocks if
        // they can no longer be reached.
        var user = UserContext.Resolve(context.Logger);
        if (!user.IsUsable)
            return ExecutionResult.Blocked(Id, "Could not reach the signed-in person's settings.");

        var errors = new List<string>();
        var previous = new List<PreviousValue>();
        var backups = new List<string>();
        var warnings = new List<string>();
        var turnedOff = new List<string>();
        int changed = 0;

        // Every key is backed up before anything is written, so a write that stops halfway
        // cannot leave a person's settings changed with no record of what they were.
        foreach (var subKey in selected.Select(c => Toggles.First(t => t.Key == ((ToggleTarget)c.State).Key).SubKey).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Four toggles share the ContentDeliveryManager key, so selecting them all exports
            // that key once; subkeys are compared ignoring case.
            var backup = await context.RegistryBackup
                .ExportAsync($"{user.RegistryPrefix}\\{subKey}", Id, cancellationToken)
                .ConfigureAwait(false);
            // A single failed export stops the whole run before any value is written.
            if (!backup.Succeeded)
                return ExecutionResult.Blocked(Id, $"Nothing was changed, because {subKey} could not be backed up first.");
            if (backup.BackupPath is not null) backups.Add(backup.BackupPath);
        }

        // Set only when a stop arrives after at least one write, so the result reports a partial
        // run with its undo intact.
        var cancelled = false;
        for (int i = 0; i < selected.Count; i++)
        {
            // A stop once something was written ends the run here, so the undo for it is kept.
            if (cancellationToken.IsCancellationRequested && previous.Count > 0)
            {
                cancelled = true;
                break;
            }
            // Reached with a stop pending only when nothing has been written yet, so the run
            // throws instead of returning an empty result.
            cancellationToken.ThrowIfCancellationRequested();

            var toggle = Toggles.First(t => t.Key == ((ToggleTarget)selected[i].State).Key);
            // Progress for writes is likewise spread over 0 to 90, by the number of selected
            // changes.
            context.Report(Id, $"Turning off {toggle.Label}", (i + 1) * 90.0 / selected.Count);

            try
            {
                using var key = UserContext.CreateSubKey(user, toggle.SubKey, RegistryView.Default);

                // A key that cannot be opened is an error for that toggle only; the loop moves on
                // to the next.
                if (key is null)
                {
                    errors.Add($"{toggle.Label} could not be changed.");
                    continue;
                }

                foreach (var name in toggle.ValueNames)
                {
                    // The old value is recorded before the write, so if SetValue throws partway
                    // through a toggle's values, the undo still lists every value already written
                    // and the one attempted.
                    var existing = key.GetValue(name) as int?;
                    previous.Add(new PreviousValue(toggle.SubKey, name, existing.HasValue, existing ?? 0));
                    key.SetValue(name, toggle.PrivateValue, RegistryValueKind.DWord);
                }

                // Counts toggles, not values; the three-value Settings toggle adds one.
                changed++;
                turnedOff.Add(toggle.Label);

                context.Logger.Action(
                    $"Turned off {toggle.Label}", Id,
                    $"{user.RegistryPrefix}\\{toggle.SubKey} " +
                    $"[{string.Join(", ", toggle.ValueNames)}] = {toggle.PrivateValue}",
                    result: "written");
            }
            catch (Exception ex)
            {
                // A failure on one toggle does not stop the others, and any of its values written
                // before the exception stay written and stay in the undo list.
                errors.Add($"{toggle.Label} could not be changed: {ex.Message}");
                context.Logger.Error($"Could not write {toggle.Key}", Id, ex);
            }
        }

        context.Report(Id, "Done", 100);

        if (changed > 0)
            warnings.Add("Some of these show up straight away and some after the next sign in.");

        // Succeeded is false if any toggle failed; with four selected and one failing, three are
        // applied and one skipped, and skipped also covers toggles not reached after a stop.
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = changed == 0
                ? "Nothing was changed."
                : $"Turned off {Words.List(Quoted(turnedOff), 3)}.",
            ChangesApplied = changed,
            ChangesSkipped = selected.Count - changed,
            Warnings = warnings,
            Errors = errors,
            WasCancelled = cancelled,

            Undo = previous.Count == 0 ? null : new UndoToken
            {
                ModuleId = Id,
                CreatedUtc = DateTimeOffset.UtcNow,
                Description = $"Put back {Words.List(Quoted(turnedOff), 3)}",
                BackupPaths = backups,
                PayloadJson = System.Text.Json.JsonSerializer.Serialize(previous),
            },
        };
    }

    public async Task<ExecutionResult> UndoAsync(
        ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        // UndoAsync trusts only the JSON payload for what to restore; the backup paths in the
        // token are not read here.
        if (token.PayloadJson is null)
            return ExecutionResult.Blocked(Id, "This undo record does not say what to put back.");

        List<PreviousValue>? previous;
        try
        {
            // A payload of the JSON literal null deserialises to null and is caught by the empty
            // check below rather than by this catch.
            previous = System.Text.Json.JsonSerializer.Deserialize<List<PreviousValue>>(token.PayloadJson);
        }
        catch (Exception ex)
        {
            context.Logger.Error("Could not read the undo record", Id, ex);
            return ExecutionResult.Blocked(Id, "This undo record could not be read.");
        }

        if (previous is null || previous.Count == 0)
            return ExecutionResult.Blocked(Id, "This undo record is empty.");

        var user = UserContext.Resolve(context.Logger);
        if (!user.IsUsable)
            return ExecutionResult.Blocked(Id, "Could not reach the signed-in person's settings.");

        foreach (var subKey in previous.Select(p => p.SubKey).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The current state is exported again before anything is put back, and a failed export
            // blocks the undo without touching any value.
            var backup = await context.RegistryBackup
                .ExportAsync($"{user.RegistryPrefix}\\{subKey}", Id, cancellationToken).ConfigureAwait(false);
            if (!backup.Succeeded)
                return ExecutionResult.Blocked(Id, $"Nothing was put back, because {subKey} could not be backed up first.");
        }

        int restored = 0, removed = 0;
        var labels = new List<string>();        // which toggles came back, named
        int unnamed = 0;                        // values that belong to none of the toggles
        var failures = new List<string>();

        // A stop here throws, and values already put back stay put back.
        for (int i = 0; i < previous.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var p = previous[i];
            // Unlike analysis and execution, restore progress runs over the full 0 to 100.
            context.Report(Id, "Putting your settings back", (i + 1) * 100.0 / previous.Count);

            try
            {
                using var key = UserContext.CreateSubKey(user, p.SubKey, RegistryView.Default);

                if (key is null)
                {
                    failures.Add($"{p.SubKey} could not be opened.");
                    continue;
                }

                // Existed false means the value was absent before the run, so it is deleted rather
                // than set to 0; a missing value causes no error and the key itself stays.
                if (p.Existed)
                {
                    key.SetValue(p.Name, p.Value, RegistryValueKind.DWord);
                    restored++;
                }
                else
                {
                    key.DeleteValue(p.Name, throwOnMissingValue: false);
                    removed++;
                }

                // A toggle can be several values in one key, so each toggle is named once.
                var label = LabelFor(p.SubKey, p.Name);
                if (label is not null)
                {
                    if (!labels.Contains(label)) labels.Add(label);
                }
                else
                {
                    // A recorded value whose key and name match no entry in Toggles is counted
                    // rather than named in the summary.
                    unnamed++;
                }
            }
            catch (Exception ex)
            {
                failures.Add($"{p.Name} could not be put back: {ex.Message}");
                context.Logger.Error($"Could not restore {p.SubKey}\\{p.Name}", Id, ex);
            }
        }

        // One log entry covers the whole restore, giving the restored and removed counts.
        context.Logger.Action(
            "Put privacy settings back", Id,
            $"restore {Words.Count(previous.Count, "value", "values")} under {user.RegistryPrefix}",
            result: $"{restored} restored, {removed} removed");

        // Both restored and deleted values count as applied; failures make Succeeded false but do
        // not undo what was put back.
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = failures.Count == 0,
            Summary = UndoSummary(labels, unnamed),
            ChangesApplied = restored + removed,
            Errors = failures,
        };
    }

    /// <summary>
    /// The toggle a stored value belongs to. One toggle is several values in one key, so
    /// the key alone would not say which of ours a value is.
    /// </summary>
    internal static string? LabelFor(string subKey, string valueName)
        => Toggles.FirstOrDefault(t =>
            string.Equals(t.SubKey, subKey, StringComparison.OrdinalIgnoreCase) &&
            t.ValueNames.Contains(valueName, StringComparer.OrdinalIgnoreCase))?.Label;

    /// <summary>
    /// What putting your settings back did, named by the toggles they belong to.
    /// </summary>
    internal static string UndoSummary(IReadOnlyList<string> labels, int unnamed)
    {
        // A single label gets "it was", more than one get "they were"; the unnamed count adds a
        // second sentence joined by a space, and neither part gives "Nothing was put back."
        var parts = new List<string>();
        if (labels.Count > 0)
            parts.Add($"Put {Words.List(Quoted(labels), 3)} back the way {(labels.Count == 1 ? "it was" : "they were")}.");
        if (unnamed > 0)
            parts.Add($"Put back {Words.Count(unnamed, "other setting", "other settings")}.");

        return parts.Count == 0 ? "Nothing was put back." : string.Join(" ", parts);
    }

    /// <summary>Each label in quotation marks.</summary>
    private static IReadOnlyList<string> Quoted(IEnumerable<string> labels)
        => labels.Select(l => $"\"{l}\"").ToList();

    // -------------------------------------------------------- the settings

    /// <summary>
    /// What it writes, and what <c>0</c> means for each.
    ///
    /// <para>
    /// Windows has no single "be private" switch: each thing it shows you is its own
    /// setting, so the only way to turn a whole category off is to turn each of them off.
    /// </para>
    /// </summary>
    internal static readonly IReadOnlyList<PrivacyToggle> Toggles =
    [
        new(
            Key: "advertising-id",
            Label: "Personalised ads",
            Explanation: "Stops apps using an advertising ID to build a profile of what you do. " +
                         "Settings, Privacy and security, General.",
            SubKey: @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo",
            ValueNames: ["Enabled"],
            PrivateValue: 0),

        new(
            Key: "tailored-experiences",
            Label: "Tailored tips and adverts",
            Explanation: "Stops Windows using what it knows about you to choose which tips and " +
                         "offers to show. Settings, Privacy and security, Diagnostics and feedback.",
            SubKey: @"Software\Microsoft\Windows\CurrentVersion\Privacy",
            ValueNames: ["TailoredExperiencesWithDiagnosticDataEnabled"],
            PrivateValue: 0),

        new(
            Key: "start-suggestions",
            Label: "App suggestions in the Start menu",
            Explanation: "Stops the Start menu showing apps you have not installed.",
            SubKey: ContentDelivery,
            ValueNames: ["SystemPaneSuggestionsEnabled"],
            PrivateValue: 0),

        new(
            Key: "silent-apps",
            Label: "Apps installed without asking",
            Explanation: "Stops Windows quietly installing promoted apps such as games and " +
                         "streaming services into your Start menu.",
            SubKey: ContentDelivery,
            ValueNames: ["SilentInstalledAppsEnabled"],
            PrivateValue: 0),

        new(
            Key: "windows-tips",
            Label: "Tips and suggestions about Windows",
            Explanation: "Stops the notifications suggesting things to try.",
            SubKey: ContentDelivery,
            ValueNames: ["SubscribedContent-338389Enabled"],
            PrivateValue: 0),

        new(
            Key: "settings-suggestions",
            Label: "Suggested content in Settings",
            Explanation: "Stops the Settings app advertising features at you.",
            SubKey: ContentDelivery,
            ValueNames: ["SubscribedContent-338393Enabled", "SubscribedContent-353694Enabled", "SubscribedContent-353696Enabled"],
            PrivateValue: 0),
    ];

    /// <summary>
    /// Holds only the Key, so a planned change stays tied to an entry in Toggles and ExecuteAsync
    /// rebuilds the key path and value names from that entry.
    /// </summary>
    private sealed record ToggleTarget(string Key);

    /// <summary>
    /// One entry of the undo payload, serialised to JSON; Value is only used when Existed is true,
    /// and it is 0 when the value was absent.
    /// </summary>
    private sealed record PreviousValue(string SubKey, string Name, bool Existed, int Value);
}
