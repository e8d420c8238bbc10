using LanviVan.Core.Logging;

namespace LanviVan.Core.Background;

/// <summary>
/// One thing a background run found worth telling the user about.
///
/// The shape of an alert is fixed so the notification tool, the run report and the
/// "last background run" line on Home all read the same record. What to show and what to do
/// about it lives in the <see cref="Kind"/> string, never on the record.
/// </summary>
/// <param name="Kind">Names the alert. A check picks its own; the core reserves none.</param>
/// <param name="Title">Short, for a tray notification. Plain English.</param>
/// <param name="Detail">One or two sentences after it.</param>
/// <param name="ModuleId">The module this alert is about, when there is one.</param>
/// <param name="AcknowledgeKey">What stops this alert repeating on the next run.</param>
/// <param name="OwnedDedupeKey">
/// The check's own ledger key for an alert that repeats until someone acknowledges it (a Watchdog
/// warning), so the run can list it and the person can stop the reminders; null for an alert that
/// is only said once.
/// </param>
public sealed record BackgroundAlert(
    string Kind,
    string Title,
    string Detail,
    string? ModuleId = null,
    string? AcknowledgeKey = null,
    string? OwnedDedupeKey = null);

/// <summary>
/// Everything the core hands a background check: nothing else is ever passed in, so a check
/// cannot grow its own reach into the toolkit.
/// </summary>
public sealed class BackgroundCheckContext
{
    /// <summary>Where this check writes its own records.</summary>
    public required ActionLogger Logger { get; init; }

    /// <summary>
    /// The toolkit's pipe client, when the background run has one.
    /// </summary>
    public ToolkitSession? Session { get; init; }

    /// <summary>Where per-check state lives.</summary>
    public required string StateFolder { get; init; }

    /// <summary>
    /// Ids of the alerts the user has turned on. A check may use this to skip work.
    /// </summary>
    public required IReadOnlySet<string> EnabledAlertKinds { get; init; }

    /// <summary>Now, on the same clock as the run that called this check.</summary>
    public required DateTimeOffset Now { get; init; }
}

/// <summary>
/// The names every background run uses, so the job switch, the toolkit, the notification
/// tool's protocol handler and a user's link all agree on them.
/// </summary>
public static class LaunchArguments
{
    /// <summary>The switch that makes Brightfix a background run rather than a window.</summary>
    public const string BackgroundFlag = "--background";

    /// <summary>The switch that makes Brightfix open on a given page (--open ...).</summary>
    public const string OpenFlag = "--open";

    /// <summary>The scheme the installer registers, for a link out of a toast.</summary>
    public const string LinkScheme = "brightfix";

    /// <summary>The page a link opens when it names nothing.</summary>
    public const string HomePage = "home";

    /// <summary>The History page.</summary>
    public const string HistoryPage = "history";

    /// <summary>The Settings page.</summary>
    public const string SettingsPage = "settings";

    /// <summary>A tool page, named as "tool/&lt;module id&gt;".</summary>
    public const string ToolPage = "tool";

    /// <summary>The prefix that makes an open name a tool page: "tool/&lt;module id&gt;".</summary>
    public const string ToolPagePrefix = ToolPage + "/";

    /// <summary>
    /// The arguments the task of a background job runs: one process, every installed check.
    /// </summary>
    public const string TaskArguments = BackgroundFlag + " all";

    /// <summary>The link a toast takes the user to the run's record.</summary>
    public static string HistoryLink => LinkScheme + ":" + HistoryPage;

    /// <summary>The link that opens the toolkit.</summary>
    public static string HomeLink => LinkScheme + ":" + HomePage;

    /// <summary>The link that opens one tool.</summary>
    public static string ToolLink(string moduleId) => LinkScheme + ":" + ToolPagePrefix + moduleId;

    /// <summary>Reads the arguments a process was started with.</summary>
    public static LaunchRequest Parse(IReadOnlyList<string> args)
    {
        if (args is null or { Count: 0 })
        {
            return new LaunchRequest(LaunchKind.Interactive);
        }

        var first = args[0].Trim();

        if (string.Equals(first, BackgroundFlag, StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count < 2)
            {
                return new LaunchRequest(LaunchKind.Invalid);
            }

            // "--background" with a missing or unknown job name is Invalid, never a default job,
            // so a mistyped task does not quietly run every check.
            if (ParseJob(args[1]) is not { } job)
            {
                return new LaunchRequest(LaunchKind.Invalid);
            }

            return new LaunchRequest(LaunchKind.Background, job);
        }

        if (string.Equals(first, OpenFlag, StringComparison.OrdinalIgnoreCase))
        {
            // "--open" with no target is allowed and falls through ParsePage to Home.
            var target = args.Count > 1 ? args[1] : null;
            var (page, tool) = ParsePage(target);
            return new LaunchRequest(LaunchKind.Open, Page: page, ToolId: tool);
        }

        // Any unrecognised first argument, including a bare link, opens the normal window rather
        // than being refused.
        return new LaunchRequest(LaunchKind.Interactive);
    }

    /// <summary>Reads a job's name ("all", "autopilot" or "watchdog").</summary>
    public static BackgroundJob? ParseJob(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "autopilot" => BackgroundJob.Autopilot,
        "watchdog" => BackgroundJob.Watchdog,
        "all" => BackgroundJob.All,
        _ => null,
    };

    /// <summary>
    /// Reads an open request into a page name and an optional tool id. Anything not recognised
    /// opens Home.
    /// </summary>
    public static (string Page, string? ToolId) ParsePage(string? value)
    {
        // Spaces, then quotes, then spaces again are stripped, so " \"brightfix:history\" " reads
        // as "brightfix:history".
        var text = (value ?? string.Empty).Trim().Trim('"').Trim();
        // Text over 200 characters is not read at all and opens Home.
        if (text.Length > 200)
        {
            return (HomePage, null);
        }

        // The scheme prefix is optional, so "brightfix:settings" and "settings" open the same
        // page.
        if (text.StartsWith(LinkScheme + ":", StringComparison.OrdinalIgnoreCase))
        {
            text = text[(LinkScheme.Length + 1)..];
        }

        text = text.Trim('/').ToLowerInvariant();

        if (text == HistoryPage || text == SettingsPage)
        {
            return (text, null);
        }

        if (text.StartsWith(ToolPagePrefix, StringComparison.Ordinal))
        {
            var tool = text[ToolPagePrefix.Length..];
            // A tool id that fails the pattern drops through to Home instead of opening an unknown
            // tool page.
            if (ToolIdPattern.IsMatch(tool))
            {
                return (ToolPage, tool);
            }
        }

        return (HomePage, null);
    }

    /// <summary>
    /// Ids are 1 to 64 characters, lowercase letters, digits and hyphens, never starting with a
    /// hyphen, e.g. "disk-cleanup".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ToolIdPattern = new(
        "^[a-z0-9][a-z0-9-]{0,63}$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
