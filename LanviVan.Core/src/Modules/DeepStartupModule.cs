using LanviVan.Core.Abstractions;
using LanviVan.Core.DeepStartup;
using LanviVan.Core.Platform;
using RiskLevel = LanviVan.Core.Abstractions.RiskLevel;

namespace LanviVan.Core.Modules;

/// <summary>
/// Everything That Starts: every place Windows runs something all by itself.
/// </summary>
/// <remarks>
/// <para>
/// This is not a task manager. The task manager shows what is running right now,
/// and an entry that has not run yet sleeps, waits for the network, or only runs when
/// someone logs on is invisible there. Those are exactly the ones this looks for.
/// </para>
/// <para>
/// It only looks and it does not touch anything.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DeepStartupModule : IToolModule, IReadOnlyTool
{
    /// <summary>
    /// Include Microsoft's own entries too. Off by default, because that is the
    /// number that frightens people into removing things Windows needs.
    /// </summary>
    public const string ShowMicrosoftOption = "show-microsoft";

    public string Id => "deep-startup";
    public string Name => "Everything That Starts";
    public ToolCategory Category => ToolCategory.Diagnostics;
    public string Description =>
        "Lists everything that starts by itself: startup programs, services, drivers, "
        + "scheduled tasks, and the hidden places malware likes to use. It only looks and "
        + "explains. Nothing is changed.";
    public RiskLevel RiskLevel => RiskLevel.Low;
    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => false;

    public bool IsAvailable(out string? unavailableReason)
    {
        unavailableReason = null;   // looks, and runs without elevation
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(
        ModuleContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        bool showMicrosoft = context.GetBool(ShowMicrosoftOption, defaultValue: false);

        // Signed in on this computer and working from an administrator account:
        // the current user's personal startup entries live in ANOTHER account's
        // settings store. Looking at the wrong one is not wrong, it is worse:
        // tens of ordinary entries that are not there, and the startup programs
        // they DO start disappear from the list entirely.
        context.Report(Id, "Working out whose settings to read", 2);
        var user = Safety.UserContext.Resolve(context.Logger);
        var paths = AutorunPaths.ForThisComputer();
        var folders = AutorunSources.WritableFoldersFor(user);

        var warnings = new List<string>();
        if (!user.IsProcessUser && !user.HiveLoaded)
            warnings.Add($"{user.AccountName} is signed in, but their personal settings could "
                + "not be opened, so only the entries for everyone are listed.");

        // The five sources are read at the same time. On a workstation with many
        // hundreds of tasks, reading them one after another felt like a hang.
        context.Report(Id, "Reading startup entries, services, drivers, scheduled tasks and WMI",
            5);
        int finished = 0;
        void StepDone(string what)
        {
            // Several readers finish at once, so the count is bumped atomically; each finished
            // reader adds 6, taking progress from 5 to 35 after all five.
            int done = Interlocked.Increment(ref finished);
            context.Report(Id, $"Read {what}", 5 + done * 6);
        }

        var browserWarnings = new List<string>();

        var registry = Task.Run(() =>
            { var r = AutorunSources.ReadRegistry(context, user, paths, cancellationToken);
              StepDone("the registry and Startup folders"); return r; }, cancellationToken);
        var services = Task.Run(() =>
            { var r = AutorunSources.ReadServicesAndDrivers(context, paths, cancellationToken);
              StepDone("services and drivers"); return r; }, cancellationToken);
        var tasks = Task.Run(() =>
            { var r = AutorunSources.ReadScheduledTasks(context, paths, cancellationToken);
              StepDone("scheduled tasks"); return r; }, cancellationToken);
        var wmi = Task.Run(() =>
            { var r = AutorunSources.ReadWmiSubscriptions(context, paths, cancellationToken);
              StepDone("WMI subscriptions"); return r; }, cancellationToken);
        var browser = Task.Run(() =>
            { var r = AutorunSources.ReadBrowserExtensions(
                  context, user, browserWarnings, cancellationToken);
              StepDone("browser extensions"); return r; }, cancellationToken);

        // All five readers are awaited together; if any one throws, the first fault surfaces here
        // and no partial list is built.
        await Task.WhenAll(registry, services, tasks, wmi, browser).ConfigureAwait(false);
        // A reader may stop early and return quietly when cancelled, so cancellation is checked
        // again before the partial results are used.
        cancellationToken.ThrowIfCancellationRequested();

        // Browser extensions are left out here because they come back in a different shape and go
        // to the report on their own.
        var sources = new[] { registry.Result, services.Result, tasks.Result, wmi.Result };
        var items = sources.SelectMany(s => s.Items).ToList();

        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            warnings.AddRange(source.Warnings);
            // A later source overwrites an earlier count with the same name, compared without
            // regard to case.
            foreach (var (name, count) in source.Counts) counts[name] = count;
        }
        // Browser warnings go in last, after the warnings from the four main sources, so they sit
        // at the end of the list.
        warnings.AddRange(browserWarnings);

        var readTime = clock.Elapsed;

        // The expensive part is asking Windows whether each file is signed, and
        // that only needs to happen once per DISTINCT file.
        var files = items
            .Where(i => i.File == AutorunFileState.Present && i.ImagePath != null)
            .Select(i => i.ImagePath!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        context.Report(Id, $"Checking who signed {Platform.Words.Count(files.Count, "file", "files")}",
            40);
        var signatures = await Task.Run(
            () => CheckSignatures(context, files, cancellationToken), cancellationToken)
            .ConfigureAwait(false);

        foreach (var item in items)
        {
            // Only items whose file is present were checked, so missing files and items with no
            // path keep no signature.
            if (item.ImagePath != null && signatures.TryGetValue(item.ImagePath, out var signature))
                item.Signature = signature;
        }

        // The elapsed time is taken again here, so this covers only the signature step, for
        // example 12.4 s total minus 3.1 s reading gives 9.3 s.
        var signTime = clock.Elapsed - readTime;        // how long the signature check took

        context.Report(Id, "Putting the list together", 92);
        var report = DeepStartupReport.Build(
            items, folders, showMicrosoft, counts, browser.Result,
            companyOf: CompanyOf, checkedFor: user.IsProcessUser ? null : user.AccountName);

        context.Logger.Info(
            $"Everything That Starts: {report.Total} entries, {report.OutsideMicrosoft} outside "
            + $"Microsoft, {report.WorthALook} worth a look, {report.Hidden} Microsoft entries "
            + $"not listed. Read in {readTime.TotalSeconds:0.0} s, {files.Count} signatures in "
            + $"{signTime.TotalSeconds:0.0} s, total {clock.Elapsed.TotalSeconds:0.0} s.", Id);
        context.Report(Id, "Done", 100);

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = report.Summary,
            Findings = report.Findings,
            Warnings = warnings
                .Distinct(StringComparer.Ordinal)
                .ToList(),
        };
    }

    /// <summary>
    /// Checks each file using several processors at once. Doing the checks one after
    /// another is what makes the whole thing feel like it has stopped.
    /// </summary>
    internal Dictionary<string, SignatureInfo> CheckSignatures(
        ModuleContext context, IReadOnlyList<string> files, CancellationToken cancellationToken)
    {
        var results = new System.Collections.Concurrent.ConcurrentDictionary<string, SignatureInfo>(
            StringComparer.OrdinalIgnoreCase);
        int done = 0;

        Parallel.ForEach(files,
            new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 8),
            },
            file =>
            {
                // Each path appears only once in the list, so no two threads ever write the same
                // key.
                results[file] = AuthenticodeInfo.GetSignature(file);
                int n = Interlocked.Increment(ref done);
                // Progress is sent every 25 files and once more for the last file, which keeps the
                // UI from being flooded.
                if (n % 25 == 0 || n == files.Count)
                    context.Report(Id, $"Checked {n} of {files.Count} signatures",
                        40 + 50d * n / Math.Max(1, files.Count));
            });

        // The result is copied into a plain dictionary that matches paths without regard to case,
        // which is how items look up their path.
        return new Dictionary<string, SignatureInfo>(results, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Who made the file, which is usually a far better answer than who signed it.</summary>
    private static string? CompanyOf(string path)
    {
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            var company = info.CompanyName?.Trim();
            // A blank or whitespace-only company name is treated the same as having none.
            return string.IsNullOrWhiteSpace(company) ? null : company;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    public Task<ExecutionResult> ExecuteAsync(
        ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // This reports success on purpose, because there is never anything to run, so a run with
        // this module in it is not marked as failed.
        return Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = $"{Name} only looks, so there was nothing to run.",
        });
    }

    public Task<ExecutionResult> UndoAsync(
        ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        return Task.FromResult(ExecutionResult.Blocked(
            Id, $"{Name} only looks, so there is nothing to undo."));
    }
}
