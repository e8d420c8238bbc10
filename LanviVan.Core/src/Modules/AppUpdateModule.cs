using System.Text;
using System.Text.RegularExpressions;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Modules;

/// <summary>
/// Updates installed programs by way of <see href="https://learn.microsoft.com/windows/package-manager/winget/">winget</see>.
///
/// <para>Windows already has a supported interface to the software catalogue, so this
/// does not reimplement that. It lists the programs that have a newer version
/// available and asks Windows to install those. The version details come from
/// Windows itself and are passed straight back to it, so nothing here works out
/// what to download from a download page.</para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AppUpdateModule : IToolModule, IHasApplyNotice
{
    public string Id => "app-updates";
    public string Name => "App Updates";
    public ToolCategory Category => ToolCategory.Security;

    public string Description =>
        "Checks which of your installed programs have a newer version available, " +
        "and can install the ones you pick. Updating a program closes it first, " +
        "so save your work before running this. Updating also accepts each " +
        "program's license terms for you, the same as clicking Accept in its own " +
        "installer.";

    /// <summary>Says, next to the Apply button, what a press will do. This is the
    /// point where the user is agreeing to the other programs' licence terms on
    /// their behalf, so it cannot wait until after they have pressed Apply.</summary>
    public const string TermsNotice =
        "Updating accepts each program's license terms for you, the same as " +
        "clicking Accept in its own installer. Only the programs you ticked are " +
        "updated.";

    public string? ApplyNotice => TermsNotice;

    public RiskLevel RiskLevel => RiskLevel.High;
    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => false;

    /// <summary>
    /// Decides, just before a package is installed, whether it should go ahead.
    /// Returns null to install, or a short sentence saying why not. The app
    /// supplies this to re-check that the computer is still on mains power at
    /// that moment rather than at plan time. Null runs nothing and always
    /// installs, which is what the command-line tool wants.
    /// </summary>
    internal Func<UpgradeRow, string?>? BeforePackage { get; init; }

    /// <summary>Says how one package turned out, as it happens, so the app can
    /// show it now rather than only when the whole run finishes. Null is fine.</summary>
    internal Action<AppUpdatePackageResult>? PackageFinished { get; init; }

    /// <summary>The arguments to list what can be upgraded, as a single string.
    /// <c>--source winget</c> keeps the list to the one package source.
    /// <c>--include-unknown</c> keeps older programs in the list.</summary>
    internal const string ListArguments =
        "upgrade --source winget --include-unknown --disable-interactivity";

    /// <summary>winget's report that its source of available software could not be
    /// reached at all. On its own it means the comparison could not be made, not
    /// that there is nothing to do.</summary>
    internal const int SourcesUnavailable = -1978335157;

    public bool IsAvailable(out string? unavailableReason)
    {
        // Installs run machine-wide, so an unelevated run is refused before any listing is made.
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "App Updates needs to run as administrator to install updates.";
            return false;
        }
        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var warnings = new List<string>();
        var findings = new List<Finding>();

        context.Report(Id, "Looking for programs with a newer version", 10);

        var user = UserContext.Resolve(context.Logger);
        var winget = LocateWinget(user);
        if (winget is null)
        {
            return new AnalysisResult
            {
                ModuleId = Id,
                Summary = "Cannot check for program updates on this computer.",
                BlockedReason =
                    "This computer does not have App Installer, the Windows component that " +
                    "updates programs. It can be installed free from the Microsoft Store."
            };
        }

        // Elevated runs can be under a different account from the signed-in user, and winget only
        // lists that account's per-user installs.
        if (!user.IsProcessUser)
        {
            warnings.Add(
                $"This list covers programs installed for {Environment.UserName}, the account this " +
                $"tool is running as, not for {user.AccountName} who is signed in. Programs " +
                "installed just for them will not appear.");
        }

        context.Report(Id, "Asking Windows which programs are out of date", 35);

        // Three minutes covers a slow source refresh. A timeout is reported as its own blocked
        // result, separately from a failed exit.
        var listing = await ProcessRunner.RunAsync(
            winget, ListArguments, context.Logger, Id,
            timeout: TimeSpan.FromMinutes(3), cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        if (listing.TimedOut)
        {
            return new AnalysisResult
            {
                ModuleId = Id,
                Summary = "Checking for program updates took too long and was stopped.",
                BlockedReason =
                    "Windows did not finish listing available updates within three minutes. " +
                    "This usually means no internet connection. Try again once you are online."
            };
        }

        var parsed = ParseUpgradeOutput(listing.CombinedOutput);
        warnings.AddRange(parsed.Warnings);

        // A non-zero exit with nothing listed is a failure, not an empty list.
        // Telling the user "all your programs are up to date" because the
        // network dropped would be worse than saying so.
        if (parsed.Upgradable.Count == 0 && parsed.NeedsExplicitTarget.Count == 0 &&
            !listing.Succeeded && listing.ExitCode != ExitNoApplicableUpgradeFound)
        {
            context.Logger.Warning("Could not list available updates.", Id, $"exit code 0x{listing.ExitCode:X8}");
            return new AnalysisResult
            {
                ModuleId = Id,
                Summary = "Could not check for program updates.",
                BlockedReason = DescribeListFailure(listing.ExitCode, listing.CombinedOutput)
            };
        }

        context.Report(Id, "Reading the results", 75);

        var changes = new List<PlannedChange>();
        foreach (var row in parsed.Upgradable)
        {
            var storeNote = row.Source.Equals("msstore", StringComparison.OrdinalIgnoreCase)
                ? " This one comes from the Microsoft Store, which usually updates it on its own."
                : string.Empty;

            // Unknown-version rows are shown with wording instead of the literal value, so "from
            // Unknown" never appears.
            var from = string.IsNullOrWhiteSpace(row.CurrentVersion) || row.CurrentVersion == "Unknown"
                ? "an older version"
                : row.CurrentVersion;

            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.ProcessCommand,
                Description = $"Update {row.Name} from {from} to {row.AvailableVersion}.{storeNote}",
                Target = $"winget {UpgradeArguments(row.PackageId)}",
                IsReversible = false,
                // Unticked by default: installing updates closes programs and
                // some cannot be rolled back, so it has to be a deliberate pick.
                Selected = false,
                State = row
            });
        }

        foreach (var row in parsed.NeedsExplicitTarget)
        {
            findings.Add(new Finding
            {
                Label = row.Name,
                Value = $"{row.AvailableVersion} available",
                Severity = FindingSeverity.Info,
                Group = "Update these yourself",
                Detail = $"{row.PackageId}. Windows will not update this one as part of a " +
                         "batch, usually because it cannot tell which version is installed. " +
                         "Use the program's own updater."
            });
        }

        var count = changes.Count;
        // A zero count with manual rows must not claim that everything is up to date.
        var summary = count switch
        {
            0 when parsed.NeedsExplicitTarget.Count > 0 =>
                $"Everything that can be updated automatically is current. {parsed.NeedsExplicitTarget.Count} " +
                "program(s) need updating by hand.",
            0 => "All of your programs are up to date.",
            1 => "1 program has a newer version available.",
            _ => $"{count} programs have a newer version available."
        };

        if (count > 0)
        {
            warnings.Add(
                "Updating a program closes it first, and some updates cannot be undone. " +
                "Save your work and close what you can before starting.");
        }

        context.Logger.Info($"Found {count} updatable program(s) and {parsed.NeedsExplicitTarget.Count} needing manual updates.", Id);
        context.Report(Id, "Done", 100);

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = summary,
            Changes = changes,
            Findings = findings,
            Warnings = warnings
        };
    }

    public async Task<ExecutionResult> ExecuteAsync(
        ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // Only ticked changes are run; with none ticked, every change counts as skipped.
        var selected = analysis.Changes.Where(c => c.Selected).ToList();
        if (selected.Count == 0)
        {
            return new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = true,
                Summary = "No programs were picked, so nothing was updated.",
                ChangesSkipped = analysis.Changes.Count
            };
        }

        var user = UserContext.Resolve(context.Logger);
        var winget = LocateWinget(user);
        // winget is looked up again because it may have been removed since the analysis.
        if (winget is null)
            return ExecutionResult.Blocked(Id, "App Installer is no longer available on this computer.");

        var warnings = new List<string>();
        var errors = new List<string>();
        int applied = 0;
        int skipped = 0;
        bool rebootNeeded = false;
        bool cancelled = false;

        for (var i = 0; i < selected.Count; i++)
        {
            // This is only checked between packages. A cancel during an install reaches RunAsync
            // through the token, and whatever it throws is caught below and recorded as a failure
            // for that package.
            if (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
                skipped += selected.Count - i;
                break;
            }

            // The id is checked again here, because State is an object that may not have come from
            // this module's own analysis.
            if (selected[i].State is not UpgradeRow row || !IsPlausiblePackageId(row.PackageId))
            {
                skipped++;
                warnings.Add($"Skipped \"{selected[i].Description}\" because its details were incomplete.");
                continue;
            }

            // Asked again here, immediately before the install, rather than once
            // at the start of the run. A long list can take a long time and the
            // computer can be unplugged at any point in it, so a check made at
            // plan time cannot vouch for the moment an install actually starts.
            var holdUp = BeforePackage?.Invoke(row);
            if (holdUp is not null)
            {
                skipped++;
                warnings.Add($"{row.Name} was skipped: {holdUp}");
                context.Logger.Info($"Skipped {row.PackageId}: {holdUp}", Id);
                PackageFinished?.Invoke(new AppUpdatePackageResult(row, AppUpdatePackageState.Skipped, holdUp));
                continue;
            }

            // Progress is taken before each install, so with 3 packages it reads 0, 33.3 and 66.7;
            // 100 is only reported once the loop ends.
            var percent = 100.0 * i / selected.Count;
            context.Report(Id, $"Updating {row.Name}", percent, currentItem: row.Name);

            ProcessResult operation;
            try
            {
                operation = await ProcessRunner.RunAsync(
                    winget, UpgradeArguments(row.PackageId), context.Logger, Id,
                    timeout: TimeSpan.FromMinutes(30),
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                skipped++;
                errors.Add($"{row.Name} could not be updated: {ex.Message}");
                context.Logger.Error($"Update failed for {row.PackageId}", Id, ex);
                PackageFinished?.Invoke(new AppUpdatePackageResult(
                    row, AppUpdatePackageState.Failed, ex.Message));
                continue;
            }

            if (operation.TimedOut)
            {
                skipped++;
                warnings.Add($"{row.Name} took longer than 30 minutes and was stopped. It may be partly updated.");
                PackageFinished?.Invoke(new AppUpdatePackageResult(
                    row, AppUpdatePackageState.TimedOut,
                    "It took longer than 30 minutes and was stopped. It may be partly updated.",
                    operation.ExitCode));
                continue;
            }

            if (IsSuccess(operation.ExitCode))
            {
                applied++;
                // Both reboot codes count as success. The restart note is added once at the end,
                // however many packages asked for one.
                if (operation.ExitCode is ExitRebootInitiated or ExitRebootScheduled)
                    rebootNeeded = true;
                context.Logger.Info($"Updated {row.PackageId} to {row.AvailableVersion}.", Id);
                PackageFinished?.Invoke(new AppUpdatePackageResult(
                    row, AppUpdatePackageState.Updated,
                    DescribeExitCode(operation.ExitCode), operation.ExitCode));
            }
            else
            {
                skipped++;
                var sentence = $"{row.Name}: {DescribeExitCode(operation.ExitCode)}";
                // A package that vanished since the listing is a warning, not an error, so on its
                // own it does not make the run fail.
                if (operation.ExitCode == ExitNoApplicableUpgradeFound)
                    warnings.Add(sentence);
                else
                    errors.Add(sentence);
                PackageFinished?.Invoke(new AppUpdatePackageResult(
                    row, AppUpdatePackageState.Failed,
                    DescribeExitCode(operation.ExitCode), operation.ExitCode));
            }
        }

        if (rebootNeeded)
            warnings.Add("Restart this computer to finish one or more of these updates.");

        context.Report(Id, "Done", 100);

        var summary = cancelled
            ? $"Stopped after updating {applied} program(s)."
            : applied == 0
                ? "No programs were updated."
                : applied == 1
                    ? "Updated 1 program."
                    : $"Updated {applied} programs.";

        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = summary,
            ChangesApplied = applied,
            ChangesSkipped = skipped,
            Warnings = warnings,
            Errors = errors,
            WasCancelled = cancelled,
            Undo = null
        };
    }

    public Task<ExecutionResult> UndoAsync(
        ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        // An update replaces the program's own files, so there is nothing
        // to put back.
        return Task.FromResult(ExecutionResult.Blocked(Id,
            "Program updates cannot be undone. To go back to an older version, " +
            "reinstall it from the program's own website."));
    }

    // winget is a per-user App Execution Alias, so the copy that exists is the
    // interactive user's, found under their profile.

    internal static string UpgradeArguments(string packageId)
    {
        // Callers are expected to have run IsPlausiblePackageId first; this only refuses an empty
        // id.
        if (string.IsNullOrWhiteSpace(packageId)) throw new ArgumentException("A package id is required.", nameof(packageId));

        // Everything except the id is fixed. Exact matching and the pinned
        // source mean a name that resolves to something else refuses rather
        // than installing it.
        return
            "upgrade --id \"" + packageId + "\" --exact --source winget " +
            "--silent --disable-interactivity --include-unknown " +
            "--accept-package-agreements";
    }

    /// <summary>
    /// Whether a value read out of winget's output looks like something that could
    /// be handed to winget as a package identifier without being able to do
    /// anything else. The identifier is written into a command line, so it must
    /// contain no spaces, quotes, redirection or command chaining at all.
    /// Identifiers never contain any of those; the check only rejects values that
    /// could not be one.
    /// </summary>
    internal static bool IsPlausiblePackageId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (value.Length > 200) return false;
        foreach (var c in value)
        {
            if (char.IsWhiteSpace(c)) return false;
            if (c is '"' or '&' or '|' or '<' or '>' or '^') return false;
        }
        return true;
    }

    internal static string? LocateWinget(InteractiveUser user)
    {
        // The alias locations first, then the packaged copy.
        foreach (var path in CandidatePaths(user))
        {
            try
            {
                // The first existing path wins: the signed-in user's alias, then this process's
                // own alias, then the packaged copy.
                if (File.Exists(path)) return path;
            }
            catch { /* unreadable is the same as missing here */ }
        }
        return FindPackagedWinget();
    }

    internal static IEnumerable<string> CandidatePaths(InteractiveUser user)
    {
        if (!string.IsNullOrWhiteSpace(user.ProfilePath))
            yield return System.IO.Path.Combine(user.ProfilePath,
                "AppData", "Local", "Microsoft", "WindowsApps", "winget.exe");

        // The account this tool is running as.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(local))
            yield return System.IO.Path.Combine(local, "Microsoft", "WindowsApps", "winget.exe");
    }

    /// <summary>
    /// The fallback for a computer that has App Installer but no winget.exe alias
    /// in any profile: looks for the packaged copy in the App Installer package
    /// folders under WindowsApps.
    /// </summary>
    private static string? FindPackagedWinget()
    {
        try
        {
            var root = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "WindowsApps");
            if (!Directory.Exists(root)) return null;

            // Highest version first, so if a machine ever carries more than one
            // registered version the current one is the one that runs.
            return Directory.EnumerateDirectories(
                    root, "Microsoft.DesktopAppInstaller_*_x64__8wekyb3d8bbwe")
                .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                .Select(d => System.IO.Path.Combine(d, "winget.exe"))
                .FirstOrDefault(File.Exists);
        }
        catch
        {
            // A folder that will not enumerate for this account is a search
            // miss, not an error to surface.
            return null;
        }
    }

    // ---------------- Parsing ----------------

    /// <summary>How many columns of a monospace display a code point takes:
    /// 0 for zero-width and combining marks, 2 for East Asian wide and
    /// fullwidth characters and emoji, 1 for everything else.</summary>
    internal static int DisplayWidth(int codePoint)
    {
        // Invisible in a grid: a zero-width separator or a byte-order mark must
        // not stretch one line apart from the rest of the table.
        if (codePoint is 0x200B or 0x200C or 0x200D or 0xFEFF)
            return 0;

        // Combining marks compose with the character before them rather than
        // adding a column.
        if (codePoint is >= 0x0300 and <= 0x036F)
            return 0;

        if (codePoint is >= 0x1100 and <= 0x115F) return 2;   // Hangul Jamo
        if (codePoint is >= 0x2E80 and <= 0x303E) return 2;   // CJK Radicals, Kangxi, ideographic
        if (codePoint is >= 0x3041 and <= 0x33FF) return 2;   // Kana, Hangul Compatibility
        if (codePoint is >= 0x3400 and <= 0x4DBF) return 2;   // CJK Extension A
        if (codePoint is >= 0x4E00 and <= 0x9FFF) return 2;   // CJK Unified Ideographs
        if (codePoint is >= 0xA000 and <= 0xA4CF) return 2;   // Yi
        if (codePoint is >= 0xAC00 and <= 0xD7A3) return 2;   // Hangul Syllables
        if (codePoint is >= 0xF900 and <= 0xFAFF) return 2;   // CJK Compatibility Ideographs
        if (codePoint is >= 0xFE10 and <= 0xFE19) return 2;   // Vertical forms
        if (codePoint is >= 0xFE30 and <= 0xFE6F) return 2;   // CJK Compatibility Forms
        if (codePoint is >= 0xFF00 and <= 0xFF60) return 2;   // Fullwidth Forms
        if (codePoint is >= 0xFFE0 and <= 0xFFE6) return 2;   // Fullwidth signs
        if (codePoint is >= 0x1F300 and <= 0x1F64F) return 2; // Emoji
        if (codePoint is >= 0x1F900 and <= 0x1F9FF) return 2; // Supplemental emoji
        if (codePoint is >= 0x20000 and <= 0x3FFFD) return 2; // CJK Extensions B...
        return 1;
    }

    /// <summary>How many UTF-16 code units the character at <paramref name="i"/>
    /// takes: 2 for a surrogate pair, 1 otherwise.</summary>
    private static int CharLength(string text, int i) =>
        (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) ? 2 : 1;

    private static int CodePointAt(string text, int i) =>
        CharLength(text, i) == 2 ? char.ConvertToUtf32(text, i) : text[i];

    /// <summary>
    /// The display column at which each column of the header begins. Taking every
    /// boundary from the header, rather than from any line, means one row cannot
    /// shift the whole column: every row is cut against these starts.
    ///
    /// A column starts at the very first character, or at a character that
    /// follows at least two spaces, so a single space between two words of one
    /// header does not count as a boundary.
    /// </summary>
    internal static IReadOnlyList<int> ColumnStarts(string header)
    {
        var starts = new List<int>();
        int display = 0;

        for (int i = 0; i < header.Length; i++)
        {
            if (header[i] == ' ')
            {
                display++;
                continue;
            }

            // The i >= 2 test means the only start before index 2 is index 0. "A B" is one column,
            // and "A  B" is two.
            if (i == 0 || (i >= 2 && header[i - 1] == ' ' && header[i - 2] == ' '))
                starts.Add(display);

            // Advance one code point at a time, and step past both halves of a
            // surrogate pair.
            int len = CharLength(header, i);
            display += DisplayWidth(CodePointAt(header, i));
            // A lone surrogate counts as one code unit, so a malformed pair cannot make the loop
            // skip a real character.
            i += len - 1;
        }

        return starts;
    }

    private static bool IsSeparator(string line)
    {
        var t = line.Trim();
        // A separator needs at least ten dashes, so a short run of hyphens in a message does not
        // start a table.
        return t.Length >= 10 && t.All(c => c == '-');
    }

    /// <summary>Whether the line holds a blank at the given display column.</summary>
    private static bool IsBlankAtColumn(string line, int column)
    {
        int display = 0;
        // Both halves of a surrogate pair are stepped past in one pass, the same way Slice and
        // ColumnStarts step, so all three agree on columns.
        for (int i = 0; i < line.Length; i += CharLength(line, i) - 1, i++)
        {
            int width = DisplayWidth(CodePointAt(line, i));
            if (column < display + width)
                return line[i] == ' ';
            display += width;
        }
        return true;
    }

    /// <summary>Whether a line is a prose message rather than a row of the table.
    /// The test asks whether the columns are being used, not what a particular
    /// word is, so it does not depend on the language winget answers in.</summary>
    private static bool LooksLikeProse(string line, IReadOnlyList<int> starts)
    {
        // A notice lays its own text into the id column. A blank cell at the far
        // end of the name column is what a table row looks like and what a notice
        // does not.
        return !IsBlankAtColumn(line, starts[1] - 1);
    }

    private static string Slice(string line, IReadOnlyList<int> starts, int column)
    {
        int from = starts[column];
        // The last column runs to the end of the line, however long the value is.
        int to = column + 1 < starts.Count ? starts[column + 1] : int.MaxValue;
        if (to <= from) return string.Empty;

        var builder = new StringBuilder();
        int display = 0;

        for (int i = 0; i < line.Length; i++)
        {
            // Characters are placed by the column they start in. A wide character that starts just
            // before the column is left out, and one that starts on the column's last cell is kept
            // whole.
            if (display >= to) break;

            // Keep both halves of a surrogate pair together.
            int len = CharLength(line, i);
            if (display >= from)
                builder.Append(line, i, len);
            display += DisplayWidth(CodePointAt(line, i));
            i += len - 1;
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Reads winget's table. Every column boundary is worked out from the header
    /// row above each dashed separator, and each row is cut against those
    /// boundaries by display width, so wide characters in a name do not shift
    /// the columns after it.
    ///
    /// The first table holds the programs that can be updated; a second one, when
    /// present, holds those that need an explicit target.
    /// </summary>
    internal static UpgradeTable ParseUpgradeOutput(string? output)
    {
        var upgradable = new List<UpgradeRow>();
        var manual = new List<UpgradeRow>();
        var warnings = new List<string>();

        if (string.IsNullOrWhiteSpace(output))
            return new UpgradeTable(upgradable, manual, warnings);

        // Lone CR is also treated as a line break, because progress redraws use it.
        var lines = output.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        int mode = 0;
        for (int sep = 1; sep < lines.Length; sep++)
        {
            if (!IsSeparator(lines[sep])) continue;

            // Boundaries come from the line just above the dashes, which is the header; for "Name
            // Id" the starts are 0 and 10.
            var starts = ColumnStarts(lines[sep - 1]);
            // Four columns is a table without Source and five is one with it; any other count
            // cannot be mapped onto name, id, version and available.
            if (starts.Count is not (4 or 5))
            {
                // A layout this version does not recognise. Skipping it quietly
                // would report "nothing to update" when there were updates.
                warnings.Add(
                    "Windows listed the available updates in a layout this version of " +
                    "Brightfix does not recognise, so " + (mode == 0 ? "they" : "some of them") +
                    " were skipped.");
                // The mode counter is not bumped on this path, so a skipped layout does not use up
                // one of the two tables that can be read.
                continue;
            }

            var target = mode == 0 ? upgradable : manual;

            for (int r = sep + 1; r < lines.Length; r++)
            {
                var line = lines[r];
                if (string.IsNullOrWhiteSpace(line)) break;
                if (IsSeparator(line)) break;

                // A message winget prints after its table is not read as data.
                if (LooksLikeProse(line, starts))
                    break;

                var name = Slice(line, starts, 0);
                var id = Slice(line, starts, 1);
                var version = Slice(line, starts, 2);
                var available = Slice(line, starts, 3);
                var source = starts.Count == 5 ? Slice(line, starts, 4) : string.Empty;

                // A line with nothing past its first column is not a row.
                if (id.Length == 0 && version.Length == 0 && available.Length == 0 && source.Length == 0)
                    break;

                // A package id has no spaces, so a value with spaces means the
                // columns were misread and must not reach the command line.
                if (!IsPlausiblePackageId(id) || (source.Length > 0 && !IsPlausiblePackageId(source)))
                {
                    warnings.Add($"Skipped an update entry that could not be read: {line.Trim()}");
                    continue;
                }

                target.Add(new UpgradeRow(
                    Name: name.Length == 0 ? id : name,
                    PackageId: id,
                    CurrentVersion: version,
                    AvailableVersion: available,
                    Source: source));

                // The search for the next table carries on after this row.
                sep = r;
            }

            // At most two tables are read.
            if (++mode >= 2) break;
        }

        return new UpgradeTable(upgradable, manual, warnings);
    }

    // ---------------- Exit codes ----------------

    // Named for the reason winget gave, so they are visible at a glance rather
    // than as an unexplained hex number in the source.
    private const int ExitNoApplicableUpgradeFound = unchecked((int)0x8A150014);
    private const int ExitAdministratorRequired = unchecked((int)0x80073D28);
    private const int ExitRebootInitiated = 1641;
    private const int ExitRebootScheduled = 3010;

    internal static bool IsSuccess(int exitCode) =>
        exitCode is 0 or ExitRebootInitiated or ExitRebootScheduled;

    internal static string DescribeExitCode(int exitCode) => exitCode switch
    {
        0 => "Updated.",
        ExitRebootInitiated => "Updated. The installer wants to restart the computer.",
        ExitRebootScheduled => "Updated. A restart is needed to finish.",
        ExitNoApplicableUpgradeFound => "This program is no longer installed, so there was nothing to update.",
        ExitAdministratorRequired => "Windows refused the update because it needs administrator rights that this run did not have.",
        _ => $"The installer reported a problem (code 0x{exitCode:X8}). See the winget log for details."
    };

    /// <summary>
    /// Turns a failed program-list query into a sentence the user can act on.
    /// The last real line of its output is added because "could not check"
    /// without saying why is the least useful answer there is.
    /// </summary>
    internal static string DescribeListFailure(int exitCode, string? output)
    {
        var reason = LastMeaningfulLine(output);

        // The reset command is given as a fixed sentence, with no link.
        if (exitCode == SourcesUnavailable)
        {
            // Actionable, and not a download link: the source is the package
            // list Windows itself maintains. The user needs to know what to do.
            return
                "Windows cannot reach its list of available software, so there is nothing " +
                "to compare your programs against. This usually clears up on its own. If it " +
                "keeps happening, running \"winget source reset --force\" in a Terminal " +
                "window as administrator puts it right." +
                (reason.Length > 0 ? " Windows said: " + reason : string.Empty);
        }

        return reason.Length > 0
            ? "Windows could not list available updates. It said: " + reason
            : "Windows could not list available updates (code " +
              $"0x{exitCode:X8}). The full output is in this run's log.";
    }

    /// <summary>The last line of output that is not a progress-bar redraw. winget
    /// ends some failures with its accumulated progress bars, which are useless
    /// as an explanation on their own.</summary>
    internal static string LastMeaningfulLine(string? output)
    {
        if (string.IsNullOrWhiteSpace(output)) return string.Empty;

        var lines = output.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i].Trim();
            if (line.Length == 0) continue;
            if (IsProgressBar(line)) continue;
            return line;
        }
        return string.Empty;
    }

    /// <summary>
    /// Whether a line is redraw debris rather than a message. A progress line is
    /// made largely of block glyphs, so a line where they make up at least a
    /// quarter of the characters is treated as one.
    /// </summary>
    internal static bool IsProgressBar(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.Length == 0) return false;

        var barCharacters = trimmed.Count(c => c is '█' or '░' or '▒' or '▓');
        // This needs at least a quarter of the characters to be bar glyphs, and the integer
        // division rounds the length down. A 12-character line with 3 glyphs passes (6 >= 6); with
        // 2 glyphs it fails (4 < 6).
        return barCharacters > 0 && barCharacters * 2 >= trimmed.Length / 2;
    }
}

/// <summary>One row of winget's upgrade listing, copied out of it rather than
/// derived, because the identifier is passed back to winget and needs to be the
/// exact value it printed.</summary>
internal sealed record UpgradeRow(
    string Name,
    string PackageId,
    string CurrentVersion,
    string AvailableVersion,
    string Source);

/// <summary>
/// What the listing said, sorted into the programs Windows can update itself and
/// the ones a batch update cannot reach reliably (usually because Windows cannot
/// tell which version is already installed). Those are reported rather than
/// guessed at, and the answer there is the program's own updater.
/// </summary>
internal sealed record UpgradeTable(
    IReadOnlyList<UpgradeRow> Upgradable,
    IReadOnlyList<UpgradeRow> NeedsExplicitTarget,
    IReadOnlyList<string> Warnings);

/// <summary>
/// How one program ended up, reported back to whatever is running the update so
/// it can say so while the rest are still being worked through rather than only
/// in the summary at the end.
/// </summary>
internal enum AppUpdatePackageState
{
    Updated,
    Skipped,
    Failed,
    TimedOut,
}

internal sealed record AppUpdatePackageResult(
    UpgradeRow Row,
    AppUpdatePackageState State,
    string Detail,
    int? ExitCode = null);
