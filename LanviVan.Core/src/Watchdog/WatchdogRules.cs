/*
 * Compares a fresh watchdog snapshot against the stored baseline, and returns both the alert
 * candidates and the updated baseline. Evaluate clones the baseline and passes each family found
 * in the snapshot to its own evaluator. Each evaluator emits candidates and rewrites its own
 * section of the clone. An evaluator returns true when its family had no baseline yet; that first
 * pass only records state and raises nothing, while later passes compare. Startup and browser
 * facts share ScopedDiff for per-scope diffing, while remote tools, drives, free space and crashes
 * keep their own small baselines.
 */
using System.Globalization;
using LanviVan.Core.DeepStartup;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Watchdog;

internal static class WatchdogRules
{
    public const int CrashLookbackDays = 35;
    /// <summary>
    /// An update must be linked to at least this many crashes before it is recorded or reported.
    /// </summary>
    public const int CrashesNeeded = 2;
    public const int WearWatch = 80;
    public const int WearEnd = 100;
    /// <summary>
    /// How far CriticalMinutes must climb above the recorded figure before a heat alert is raised.
    /// </summary>
    public const long HeatJumpMinutes = 60;
    /// <summary>
    /// Free space is reduced by this much before a lower space level is accepted, so small swings
    /// around a boundary stay quiet.
    /// </summary>
    public const long SpaceHysteresisBytes = 2 * DiskSpace.GiB;

    public static WatchdogEvaluation Evaluate(WatchdogBaseline baseline, WatchdogSnapshot snapshot, DateTime nowUtc)
    {
        // Evaluators write to next, never to baseline; a null baseline starts a fresh one stamped
        // with nowUtc as its creation time.
        var next = baseline?.Clone()
                   ?? new WatchdogBaseline { CreatedUtc = nowUtc };
        next.UpdatedUtc = nowUtc;
        var alerts = new List<AlertCandidate>();
        var started = new List<string>();
        var compared = new List<string>();
        // Files a family under started when its evaluator just armed a baseline, or under compared
        // when it diffed against an existing one.
        void Track(string kind, bool firstLook)
            => (firstLook ? started : compared).Add(kind);
        var protectedAreas = new List<string>();
        // Families absent from the snapshot are skipped, and their baseline sections stay as
        // cloned.
        if (snapshot.Startup is { } su)
        {
            Track("startup", Startup(next, su, nowUtc, alerts));
        }
        if (snapshot.Browser is { } bro)
        {
            // A managed browser is not diffed at all; it is only listed in protectedAreas, and its
            // browser baseline is left as it was.
            if (bro.Managed)
            {
                protectedAreas.Add("browser");
            }
            else
            {
                Track("browser", Browser(next, bro, nowUtc, alerts));
            }
        }
        if (snapshot.RemoteAccess is { } rt)
        {
            Track("remote-access", RemoteAccess(next, rt, nowUtc, alerts));
        }
        if (snapshot.Drives is { } dr)
        {
            Track("drive-health", Drives(next, dr, nowUtc, alerts));
        }
        if (snapshot.Space is { } sp)
        {
            Track("low-space", Space(next, sp, nowUtc, alerts));
        }
        if (snapshot.Crashes is { } cr)
        {
            Track("crash-after-update", Crashes(next, cr, nowUtc, alerts));
        }
        return new WatchdogEvaluation(alerts, next, started, compared, protectedAreas);
    }

    /// <summary>
    /// The repeat flag on the result is true only for Warning alerts whose caller allowed repeats,
    /// so Info alerts never carry it; the action text is looked up from the module id.
    /// </summary>
    internal static AlertCandidate Candidate(string kind, (string Title, string Detail) text,
        WatchdogSeverity severity, string moduleId, string key, string fingerprint,
        DateTime nowUtc, bool repeats)
        => new(
            new WatchdogAlert
            {
                Kind = kind,
                Title = text.Title,
                Detail = text.Detail,
                Severity = severity,
                ModuleId = moduleId,
                DedupeKey = key,
                Fingerprint = fingerprint,
                ActionText = WatchdogWording.ActionText(moduleId),
                DetectedUtc = nowUtc
            },
            repeats && severity is WatchdogSeverity.Warning);

    /// <summary>
    /// Diff one family's scoped facts against its baseline. A scope's
    /// baseline is replaced only for scopes that were read; a scope that
    /// vanished keeps its baseline and simply yields no findings. The
    /// returned pairs are the changed facts with the OLD value
    /// (<c>null</c> = new) so callers can distinguish changed from new.
    /// </summary>
    internal static (
        List<(T Fact, string? Old)> Changes,
        Dictionary<string, Dictionary<string, string>> Next)
        ScopedDiff<T>(
            Dictionary<string, Dictionary<string, string>>? baseline,
            IReadOnlyList<T> facts,
            IReadOnlyList<string> scopes,
            IReadOnlyCollection<string> partialGroups,
            Func<T, string?, bool> isAlert,
            Func<T, string?, bool> absorb)
        where T : IScopedFact
    {
        var next = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        var changes = new List<(T, string?)>();
        if (baseline is not null)
        {
            foreach (var (scope, records) in baseline)
            {
                if (!scopes.Contains(scope, StringComparer.Ordinal))
                {
                    // Baseline scopes that were not read this run are copied into a new dictionary
                    // rather than shared.
                    next[scope] = new Dictionary<string, string>(records, StringComparer.Ordinal);
                }
            }
        }
        foreach (var scope in scopes.Distinct(StringComparer.Ordinal))
        {
            // Facts are filtered to this scope and deduplicated by Id, keeping the first, which
            // also keeps the ToDictionary below from throwing on a repeated Id.
            var scopeFacts = facts
                .Where(f => string.Equals(f.Scope, scope, StringComparison.Ordinal))
                .GroupBy(f => f.Id, StringComparer.Ordinal)
                .Select(g => g.First())
                .ToList();
            // A scope with no prior record is armed silently: every fact is recorded and none is
            // reported.
            if (baseline is null || !baseline.TryGetValue(scope, out var old))
            {
                next[scope] = scopeFacts.ToDictionary(f => f.Id, f => f.Value, StringComparer.Ordinal);
                continue;
            }
            // Old entries that are neither in a partial group nor present in facts are not carried
            // into merged, so a vanished fact drops out and counts as new if it returns.
            var merged = new Dictionary<string, string>(StringComparer.Ordinal);
            // Anything in an area that could not finish its read
            // survives unchanged: a partial inventory written as
            // complete would re-alert when the read recovers.
            foreach (var (id, value) in old)
            {
                if (partialGroups.Contains(WatchdogFacts.GroupOf(id)))
                {
                    merged[id] = value;
                }
            }
            foreach (var fact in scopeFacts)
            {
                old.TryGetValue(fact.Id, out var before);
                if (before is not null && string.Equals(before, fact.Value, StringComparison.Ordinal))
                {
                    // Unchanged: keep the recorded value.
                    merged[fact.Id] = before;
                    continue;
                }
                if (!isAlert(fact, before))
                {
                    // A change that does not warrant an alert: adopt silently.
                    merged[fact.Id] = fact.Value;
                    continue;
                }
                changes.Add((fact, before));
                if (absorb(fact, before))
                {
                    // The caller accepts this change as the new baseline.
                    merged[fact.Id] = fact.Value;
                }
                else if (before is not null)
                {
                    // A changed fact that was not absorbed keeps its old value, so the same
                    // difference is found again on the next run.
                    merged[fact.Id] = before;
                }
                else
                {
                    // A new fact that alerted but was not absorbed stays out of the baseline, so
                    // it is reported on every run until absorb accepts it.
                    merged.Remove(fact.Id);
                }
            }
            next[scope] = merged;
        }
        return (changes, next);
    }

    private static bool Startup(WatchdogBaseline next, StartupRead read, DateTime nowUtc,
        List<AlertCandidate> output)
    {
        var firstLook = next.Startup is null;
        // Alerts on any new entry, or on a change that IsDegraded judges a degradation from the
        // old value to the new signer; only new, unflagged entries are absorbed, so flagged new
        // entries and alerting changes are reported again each run.
        var (changes, nextStartup) = ScopedDiff(next.Startup, read.Facts, read.Scopes,
            read.PartialGroups,
            (f, old) => old is null || WatchdogFacts.IsDegraded(old, f.Signer),
            (f, old) => old is null && !f.Flagged);
        next.Startup = nextStartup;
        foreach (var (fact, old) in changes)
        {
            // Services and scheduled tasks point to startup-manager; every other autorun area
            // points to deep-startup.
            var module = fact.Area is DeepStartup.AutorunArea.Service or DeepStartup.AutorunArea.ScheduledTask
                ? "startup-manager"
                : "deep-startup";
            var text = old is not null
                ? WatchdogWording.StartupChanged(fact, module)
                : WatchdogWording.StartupNew(fact, module);
            // Only a new, unflagged entry is Info; those are also the only entries absorbed, so an
            // Info startup alert does not recur.
            var severity = old is not null || fact.Flagged
                ? WatchdogSeverity.Warning
                : WatchdogSeverity.Info;
            // With flag values 1 and 4 the result is 5; an empty flag list gives 0, making the
            // fingerprint new:0.
            var flagBits = fact.Flags.Aggregate(0, (sum, f) => sum | (int)f.Flag);
            // Changed is identified by the new signer; new by the combined
            // bits of the fact's flags, which do not depend on their order.
            output.Add(Candidate("startup", text, severity, module,
                $"startup:{fact.Scope}:{fact.Id}",
                old is not null ? $"changed:{fact.Signer}" : $"new:{flagBits.ToString(CultureInfo.InvariantCulture)}",
                nowUtc, repeats: true));
        }
        return firstLook;
    }

    private static bool Browser(WatchdogBaseline next, BrowserRead read, DateTime nowUtc,
        List<AlertCandidate> output)
    {
        var firstLook = next.Browser is null;
        // Every change alerts; only Info-severity facts are absorbed, so Warning changes keep
        // their old value, or stay unrecorded when new, and alert again on each run.
        var (changes, nextBrowser) = ScopedDiff(next.Browser, read.Facts, read.Scopes,
            read.PartialGroups,
            (_, _) => true,
            (f, _) => f.Severity == WatchdogSeverity.Info);
        next.Browser = nextBrowser;
        // Hosts entries are held back and reported together below; every other change becomes its
        // own candidate, fingerprinted by its current value.
        foreach (var (fact, _) in changes.Where(c => c.Fact.Change != BrowserChange.HostsEntry))
        {
            output.Add(Candidate("browser", WatchdogWording.Browser(fact), fact.Severity,
                "browser-hijack", $"browser:{fact.Scope}:{fact.Id}", fact.Value,
                nowUtc, repeats: true));
        }
        var hosts = changes.Where(c => c.Fact.Change == BrowserChange.HostsEntry)
            .Select(c => c.Fact).ToList();
        if (hosts.Count > 0)
        {
            // Names are deduplicated and sorted ignoring case, so the wording does not depend on
            // read order.
            var shown = hosts.Select(f => f.Shown)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The fingerprint is the full set of NEW entries, so any
            // further entry re-alerts even when the shown names are unchanged.
            var set = string.Join("|",
                hosts.Select(f => f.Id).Order(StringComparer.Ordinal));
            // A single candidate with a fixed key and Warning severity covers every hosts change
            // found in this run.
            output.Add(Candidate("browser", WatchdogWording.Hosts(shown),
                WatchdogSeverity.Warning, "browser-hijack", "browser:hosts",
                WatchdogFacts.Hash(set), nowUtc, repeats: true));
        }
        return firstLook;
    }

    /// <summary>
    /// Trims, lowercases invariantly and replaces each space with a hyphen: " Remote Desk " becomes
    /// "remote-desk", and two inner spaces give two hyphens.
    /// </summary>
    internal static string Slug(string product)
        => product.Trim().ToLowerInvariant().Replace(' ', '-');

    private static bool RemoteAccess(WatchdogBaseline next,
        IReadOnlyList<RemoteAccessTool> tools, DateTime nowUtc, List<AlertCandidate> output)
    {
        // One tool can appear twice (the device table and the executable
        // scan); collapse it so one app is never reported as two.
        var readTools = tools.Where(t => !t.OnlyPart)
            .GroupBy(t => t.Product, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        // Watchdog alerts once per state change: a tool that is merely
        // installed earns one notice, a tool that also starts running on
        // its own is a new event and gets a second one.
        if (next.RemoteAccess is null)
        {
            // A notice for what is already there is the opposite of peace of
            // mind; arm quietly and announce only what changes from here.
            next.RemoteAccess = readTools.ToDictionary(
                t => t.Product,
                t => new RemoteBaseline
                {
                    Running = t.Running,
                    StartsWithWindows = t.StartsWithWindows
                },
                StringComparer.OrdinalIgnoreCase);
            return true;
        }
        var nextRemote = next.RemoteAccess;
        // The new map holds only tools read this run, so a tool that disappears is dropped and
        // would be reported as installed again if it returns.
        var remote = new Dictionary<string, RemoteBaseline>(StringComparer.OrdinalIgnoreCase);
        foreach (var tool in readTools)
        {
            var key = $"remote-access:{Slug(tool.Product)}";
            if (!nextRemote.TryGetValue(tool.Product, out var before))
            {
                var severity = tool.UsuallySelfSetUp ? WatchdogSeverity.Info : WatchdogSeverity.Warning;
                output.Add(Candidate("remote-access", WatchdogWording.RemoteNew(tool, severity == WatchdogSeverity.Warning),
                    severity,
                    "scam-shield", $"{key}:installed", "installed", nowUtc, repeats: true));
                // Only tools usually set up by the user are recorded; the others stay unknown, so
                // their Warning notice is raised on every run and marked repeating.
                if (tool.UsuallySelfSetUp)
                {
                    remote[tool.Product] = new RemoteBaseline
                    {
                        Running = tool.Running,
                        StartsWithWindows = tool.StartsWithWindows
                    };
                }
                continue;
            }
            // Running and StartsWithWindows only ever move from false to true here: a tool that
            // stops keeps the recorded true, so restarting it raises nothing.
            var carried = new RemoteBaseline
            {
                Running = before.Running,
                StartsWithWindows = before.StartsWithWindows
            };
            if (tool.Running && !before.Running)
            {
                output.Add(Candidate("remote-access", WatchdogWording.RemoteRunning(tool),
                    WatchdogSeverity.Info, "scam-shield", $"{key}:running", "running", nowUtc, repeats: false));
                carried.Running = true;
            }
            if (tool.StartsWithWindows && !before.StartsWithWindows)
            {
                output.Add(Candidate("remote-access", WatchdogWording.RemoteStartsWithWindows(tool),
                    WatchdogSeverity.Info, "scam-shield", $"{key}:startup", "startup", nowUtc, repeats: false));
                carried.StartsWithWindows = true;
            }
            remote[tool.Product] = carried;
        }
        next.RemoteAccess = remote;
        return false;
    }

    /// <summary>
    /// Wear buckets: 80% means enough of the rated life is spent to plan
    /// for a replacement; 100% means the end of life. Between them a
    /// healthy drive never nags, and a change inside one band is silent
    /// (it was announced the day the band was crossed).
    /// </summary>
    internal static int WearBand(int? wear) => wear switch
    {
        null => 0,
        < WearWatch => 0,
        < WearEnd => 1,
        _ => 2
    };

    private static DriveBaseline Record(DriveFact drive) => new()
    {
        Verdict = drive.StableVerdict,
        Wear = drive.Wear,
        Uncorrected = drive.Uncorrected,
        CriticalMinutes = drive.CriticalMinutes
    };

    private static bool Drives(WatchdogBaseline next, IReadOnlyList<DriveFact> drives, DateTime nowUtc,
        List<AlertCandidate> output)
    {
        if (next.Drives is null)
        {
            // Arming is silent: a prediction the drive has already
            // fired is not news, and the daily scan restates it anyway.
            next.Drives = drives.GroupBy(d => d.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => Record(g.First()), StringComparer.Ordinal);
            return true;
        }
        // Repeated ids are collapsed, keeping the first reading; drives missing from this read
        // keep their recorded entry untouched.
        foreach (var drive in drives.GroupBy(d => d.Id, StringComparer.Ordinal).Select(g => g.First()))
        {
            if (!next.Drives.TryGetValue(drive.Id, out var before))
            {
                // A data drive appearing after arming is new, not
                // degraded; it starts at zero and is watched from then.
                next.Drives[drive.Id] = Record(drive);
                continue;
            }
            var key = $"drive-health:{drive.Id}";
            // A worse verdict alerts but leaves before.Verdict at the old value, so the same
            // escalation is found again on later runs as a repeating Warning; an equal or better
            // verdict is adopted.
            if (WatchdogFacts.Rank(drive.StableVerdict) > WatchdogFacts.Rank(before.Verdict))
            {
                // Keyed by the verdict, not the escalation: prediction to
                // failure is one event, not two.
                output.Add(Candidate("drive-health", WatchdogWording.DriveStatus(drive),
                    WatchdogSeverity.Warning, "memory-devices", $"{key}:status",
                    drive.StableVerdict.ToString(), nowUtc, repeats: true));
            }
            else
            {
                before.Verdict = drive.StableVerdict;
            }
            // Example: recorded wear 78 and new wear 81 move from band 0 to band 1 and alert; a
            // later 95 stays in band 1 and is silent; 100 reaches band 2 and alerts again.
            if (WearBand(drive.Wear) > WearBand(before.Wear))
            {
                output.Add(Candidate("drive-health", WatchdogWording.DriveWear(drive),
                    WatchdogSeverity.Warning, "memory-devices", $"{key}:wear",
                    WearBand(drive.Wear).ToString(CultureInfo.InvariantCulture), nowUtc, repeats: false));
            }
            // A missing wear reading keeps the last known wear, so a drive that stops reporting
            // wear does not fall back to band 0.
            if (drive.Wear is not null)
            {
                before.Wear = drive.Wear;
            }
            if (drive.Uncorrected > before.Uncorrected)
            {
                output.Add(Candidate("drive-health",
                    WatchdogWording.DriveErrors(drive, drive.Uncorrected - before.Uncorrected),
                    WatchdogSeverity.Warning, "memory-devices", $"{key}:errors",
                    drive.Uncorrected.ToString(CultureInfo.InvariantCulture), nowUtc, repeats: false));
            }
            // The error count is adopted even when it falls, so a later rise is measured from the
            // lower figure.
            before.Uncorrected = drive.Uncorrected;
            // Smaller increases are not adopted, so they add up: with 100 recorded, a reading of
            // 140 is silent and 100 stays recorded; a later 165 is 65 above and alerts, recording
            // 165. A drop is adopted at once.
            if (drive.CriticalMinutes - before.CriticalMinutes >= HeatJumpMinutes)
            {
                output.Add(Candidate("drive-health", WatchdogWording.DriveHeat(drive,
                        drive.CriticalMinutes - before.CriticalMinutes),
                    WatchdogSeverity.Warning, "memory-devices", $"{key}:heat",
                    drive.CriticalMinutes.ToString(CultureInfo.InvariantCulture), nowUtc, repeats: false));
                before.CriticalMinutes = drive.CriticalMinutes;
            }
            else if (drive.CriticalMinutes < before.CriticalMinutes)
            {
                before.CriticalMinutes = drive.CriticalMinutes;
            }
        }
        return false;
    }

    private static bool Space(WatchdogBaseline next, SpaceFact space, DateTime nowUtc,
        List<AlertCandidate> output)
    {
        var level = DiskSpace.Classify(space.FreeBytes, space.TotalBytes, true);
        // The first look records the current level and raises nothing.
        if (next.Space is null)
        {
            next.Space = new SpaceBaseline { Level = level };
            return true;
        }
        var known = next.Space.Level;
        // A level higher than the recorded one alerts once and is adopted; Critical is a Warning,
        // and any other level is Info.
        if (level > known)
        {
            var severity = level == FreeSpaceLevel.Critical ? WatchdogSeverity.Warning : WatchdogSeverity.Info;
            output.Add(Candidate("low-space", WatchdogWording.LowSpace(space, level), severity,
                "space-map", "low-space:system", level.ToString(), nowUtc, repeats: false));
            next.Space.Level = level;
        }
        else if (level < known)
        {
            // 2 GiB of room before letting within-band news repeat.
            var relieved = DiskSpace.Classify(space.FreeBytes - SpaceHysteresisBytes, space.TotalBytes, true);
            // The recorded level only drops when free space minus 2 GiB still classifies below it,
            // so space hovering just past a boundary leaves the level in place and a return across
            // it does not re-alert.
            if (relieved < known)
            {
                next.Space.Level = relieved;
            }
        }
        return false;
    }

    private static bool Crashes(WatchdogBaseline next, CrashRead read, DateTime nowUtc,
        List<AlertCandidate> output)
    {
        // Only updates at or above CrashesNeeded are kept, deduplicated by Id with the first entry
        // winning.
        var recurring = read.Updates.Where(u => u.Crashes >= CrashesNeeded)
            .GroupBy(u => u.Id, StringComparer.Ordinal).Select(g => g.First()).ToList();
        if (next.Crashes is null)
        {
            next.Crashes = new CrashBaseline
            {
                LastCrashUtc = read.LastCrashUtc,
                Updates = recurring.ToDictionary(u => u.Id, u => u.Crashes, StringComparer.Ordinal)
            };
            return true;
        }
        var updates = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var update in recurring)
        {
            // An update not yet recorded reads as 0, so its first appearance with two or more
            // crashes alerts.
            next.Crashes.Updates.TryGetValue(update.Id, out var known);
            // Example: recorded 2 and now 3 alerts with fingerprint 3; recorded 3 and now 2 is
            // silent.
            if (update.Crashes > known)
            {
                output.Add(Candidate("crash-after-update", WatchdogWording.CrashAfterUpdate(update),
                    WatchdogSeverity.Warning, "update-doctor", $"crash-after-update:{update.Id}",
                    update.Crashes.ToString(CultureInfo.InvariantCulture), nowUtc, repeats: false));
            }
            // Max keeps the highest count seen, so a shrinking count cannot re-arm the alert;
            // updates that leave the recurring list are dropped and alert anew if they come back.
            updates[update.Id] = Math.Max(known, update.Crashes);
        }
        next.Crashes.Updates = updates;
        // A null last crash time in the read keeps the recorded one.
        next.Crashes.LastCrashUtc = read.LastCrashUtc ?? next.Crashes.LastCrashUtc;
        return false;
    }
}
