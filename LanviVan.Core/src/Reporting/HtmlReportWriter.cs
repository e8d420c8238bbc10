using System.Globalization;
using System.Net;
using System.Runtime.Versioning;
using System.Text;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using LanviVan.Core.Scoring;

namespace LanviVan.Core.Reporting;

/// <summary>
/// Turns a <see cref="RunReport"/> into the HTML report a customer keeps: before and
/// after scores, what changed, and what is still worth attention.
///
/// This is the customer's one durable record of what the run proved, so it is built on
/// the same rule as the run log - written so the person at the machine can read it,
/// with the raw detail kept away until it is asked for.
///
/// Everything the report needs is INSIDE this one file: the markup and one fixed embedded
/// stylesheet, with no script, web font or image, and a meta Content-Security-Policy of
/// "default-src 'none'; style-src 'unsafe-inline'; img-src data:; base-uri 'none';
/// form-action 'none'" in the head. 'unsafe-inline' is needed because that one fixed
/// stylesheet is embedded directly; nothing else is allowed. Opening the file shows
/// nothing broken even offline.
/// </summary>
[SupportedOSPlatform("windows")]
public static class HtmlReportWriter
{
    private const string LogId = "report";

    // The rule the report is held to. `default-src 'none'` plus `style-src
    // 'unsafe-inline'` admits the ONE stylesheet embedded below. `img-src data:` shuts
    // out anything fetched from elsewhere. No script is permitted at all, which is what
    // the rest of the report is designed around - the page works fully without one.
    internal const string ContentSecurityPolicy =
        "default-src 'none'; style-src 'unsafe-inline'; img-src data:; base-uri 'none'; " +
        "form-action 'none'";

    // The look of the report, written out as one fixed block. Colours follow
    // prefers-color-scheme, so a reader in dark mode gets a dark page without the rule
    // having to be asked for.
    internal const string Css =
        ":root {\r\n" +
        "  color-scheme: light dark;\r\n" +
        "  --bg: #f6f7f9; --card: #ffffff; --text: #1d232b; --muted: #5b6573; --line: #dde2e8;\r\n" +
        "  --good: #1f6f47; --good-bg: #e6f2ea;\r\n" +
        "  --attention: #7a5200; --attention-bg: #f9efd9;\r\n" +
        "  --risk: #9b322c; --risk-bg: #f8e6e4;\r\n" +
        "  --unchecked: #4a5563; --unchecked-bg: #eceff3;\r\n" +
        "}\r\n" +
        "@media (prefers-color-scheme: dark) {\r\n" +
        "  :root {\r\n" +
        "    --bg: #14181d; --card: #1c2229; --text: #e6e9ed; --muted: #9aa4b1; --line: #2d353f;\r\n" +
        "    --good: #7fd1a1; --good-bg: #173022;\r\n" +
        "    --attention: #efc462; --attention-bg: #372c13;\r\n" +
        "    --risk: #ee8f86; --risk-bg: #381e1b;\r\n" +
        "    --unchecked: #b8c1cc; --unchecked-bg: #262d36;\r\n" +
        "  }\r\n" +
        "}\r\n" +
        "* { box-sizing: border-box; }\r\n" +
        "body { margin: 0; background: var(--bg); color: var(--text);\r\n" +
        "       font: 15px/1.55 \"Segoe UI\", system-ui, -apple-system, sans-serif; }\r\n" +
        "main { max-width: 860px; margin: 0 auto; padding: 32px 20px 48px; }\r\n" +
        ".eyebrow { margin: 0; color: var(--muted); font-size: 13px; letter-spacing: .04em; text-transform: uppercase; }\r\n" +
        "h1 { margin: 4px 0; font-size: 26px; }\r\n" +
        "h2 { margin: 0 0 10px; font-size: 17px; }\r\n" +
        "h3 { margin: 18px 0 6px; font-size: 15px; }\r\n" +
        ".meta { margin: 0; color: var(--muted); }\r\n" +
        "section, details { background: var(--card); border: 1px solid var(--line); border-radius: 10px;\r\n" +
        "                   padding: 18px 20px; margin-top: 16px; }\r\n" +
        ".headline p { margin: 0; font-size: 17px; }\r\n" +
        ".scores { display: flex; flex-wrap: wrap; gap: 16px; }\r\n" +
        ".score { flex: 1 1 200px; border-radius: 8px; padding: 14px 16px; }\r\n" +
        ".score .when { display: block; font-size: 13px; opacity: .85; }\r\n" +
        ".score .points { display: block; font-size: 34px; font-weight: 600; line-height: 1.2; }\r\n" +
        ".score .points.small { font-size: 22px; }\r\n" +
        ".score .band { display: block; font-weight: 600; }\r\n" +
        ".healthy { background: var(--good-bg); color: var(--good); }\r\n" +
        ".attention { background: var(--attention-bg); color: var(--attention); }\r\n" +
        ".risk { background: var(--risk-bg); color: var(--risk); }\r\n" +
        ".unchecked { background: var(--unchecked-bg); color: var(--unchecked); }\r\n" +
        ".note, .muted { color: var(--muted); }\r\n" +
        ".note { font-size: 13px; margin: 10px 0 0; }\r\n" +
        ".error { color: var(--risk); }\r\n" +
        "table { width: 100%; border-collapse: collapse; }\r\n" +
        "th, td { text-align: left; vertical-align: top; padding: 7px 8px; border-top: 1px solid var(--line); }\r\n" +
        "thead th { color: var(--muted); font-weight: 600; font-size: 13px; border-top: none; }\r\n" +
        "tbody th { font-weight: 600; width: 34%; }\r\n" +
        ".num { text-align: right; white-space: nowrap; }\r\n" +
        ".findings td:first-child, .findings td:last-child { white-space: nowrap; }\r\n" +
        "ul.items { list-style: none; margin: 0; padding: 0; }\r\n" +
        "ul.items li { padding: 10px 0; border-top: 1px solid var(--line); }\r\n" +
        "ul.items li:first-child { border-top: none; }\r\n" +
        ".item-label { font-weight: 600; }\r\n" +
        ".advice { margin: 4px 0 0; }\r\n" +
        "ol.steps { margin: 0; padding-left: 22px; }\r\n" +
        "ol.steps li { margin: 6px 0; }\r\n" +
        "summary { cursor: pointer; font-weight: 600; }\r\n" +
        "footer { margin-top: 20px; color: var(--muted); font-size: 13px; text-align: center; }\r\n" +
        "@media print {\r\n" +
        "  body { background: #fff; color: #000; }\r\n" +
        "  section, details { break-inside: avoid; }\r\n" +
        "}";

    /// <summary>The same policy and page styles for the job pages (customer report, estimate, invoice).</summary>
    internal const string ReportCsp = ContentSecurityPolicy;
    internal const string ReportPageCss = Css;

    /// <summary>
    /// Writes <paramref name="report"/> into <paramref name="folder"/> (the tool's
    /// reports folder by default) and returns the path written.
    /// </summary>
    public static string Save(RunReport report, ActionLogger logger, string? folder = null)
    {
        // With no folder given, the report goes to the tool's own reports folder.
        folder ??= LogPaths.Reports;
        // The folder is created before the link check so that check reads attributes from a folder
        // that exists. An error creating it escapes to the caller before anything is logged.
        Directory.CreateDirectory(folder);

        // A reports folder that is a link, or sits under one, would file the report
        // somewhere other than where the tool says it keeps them.
        if (IsRedirected(folder))
        {
            // The refusal is logged before the throw, so the log holds the folder path while the
            // exception text stays plain for the person at the machine.
            logger.Warning(
                "The reports folder is a link to somewhere else, so the report was not saved.",
                LogId, folder);
            throw new InvalidOperationException(
                "The reports folder points somewhere else, so the report was not saved there. " +
                "See the log for details.");
        }

        // The page is built once, outside the retry loop, so every file-name attempt writes the
        // same text.
        var text = Render(report);
        // The stamp uses the finish time in local time with the invariant culture, so file names
        // sort by time and never pick up local digits or separators. A run finishing at 14:05:09
        // gets a name ending in -140509.html.
        var stamp = report.FinishedAt.ToLocalTime().ToString("yyyyMMdd-HHmmss",
            CultureInfo.InvariantCulture);

        // Up to 20 names are tried for one second: the first has no suffix, then -2 through -20.
        // When all of them are taken, the IOException below is thrown.
        for (var suffix = 1; suffix <= 20; suffix++)
        {
            // A run within the same second would otherwise overwrite the one before it.
            var name = suffix == 1 ? $"LanviVan-Report-{stamp}.html" :
                                     $"LanviVan-Report-{stamp}-{suffix}.html";
            var path = Path.Combine(folder, name);
            try
            {
                // CreateNew rather than Create: the suffix loop only works if opening an
                // existing file actually fails. File.Create truncates one without
                // complaint, so a run in the same second as the previous one reported it
                // saved while writing over the report already on disk.
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None);
                // UTF-8 without a byte order mark, which matches the meta charset declared at the
                // top of the page.
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.Write(text);
                // The save is logged only after the whole text has been written to the stream.
                logger.Action("Saved the before and after report", LogId, path: path);
                return path;
            }
            catch (IOException) when (File.Exists(path) || Directory.Exists(path))
            {
                // Try the next suffix.
            }
        }

        // Reached only when every one of the 20 names is already taken.
        throw new IOException("Could not find a free file name for the report.");
    }

    /// <summary>
    /// True when <paramref name="folder"/>, or any folder standing between it and the tool's
    /// data folder (that one included), is a link. The walk stops at the data folder, or at
    /// the first folder that is not inside it.
    /// </summary>
    internal static bool IsRedirected(string folder)
    {
        // Both paths are made full and trimmed of a trailing separator, so the equality and prefix
        // tests below compare like with like, ignoring case as Windows paths do.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(LogPaths.Root));
        for (var info = new DirectoryInfo(Path.GetFullPath(folder));
             info is not null;
             info = info.Parent)
        {
            // A folder that does not exist is skipped rather than treated as a link. The link test
            // runs before the stop test, so the data folder itself, and the first folder outside
            // it, are still checked.
            if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
                return true;
            // The walk stops after the data folder, or after the first folder not under it. For a
            // folder outside the data folder, only that folder is checked.
            var current = Path.TrimEndingDirectorySeparator(info.FullName);
            if (string.Equals(current, root, StringComparison.OrdinalIgnoreCase) ||
                !current.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                break;
        }
        // No folder on the walk was a link.
        return false;
    }

    /// <summary>
    /// Builds the one-paragraph answer at the top of the report. Sentences are added in a fixed
    /// order: stopped early, then what the run did or would do, then the score comparison.
    /// </summary>
    public static string Headline(RunReport r)
    {
        var lead = new List<string>();
        // This sentence comes first, so a reader sees the run was cut short before any figures.
        if (r.StoppedEarly)
            lead.Add("The run stopped before it finished.");

        // Freed space is named ahead of a change count. A run that freed nothing and changed
        // nothing says so. A preview uses its own wording instead.
        lead.Add(r.Preview is null
            ? (r.BytesReclaimed > 0L
                ? "Freed " + ByteSize.Format(r.BytesReclaimed) + "."
                : r.ChangesApplied > 0
                    ? $"Made {r.ChangesApplied} {(r.ChangesApplied == 1 ? "change" : "changes")}."
                    : "Nothing needed clearing.")
            : PreviewLine(r.Preview));

        // Without a before score there is nothing to compare, whatever the after check found.
        if (!r.Before.Checked)
        {
            lead.Add("Health Check did not run before this run, so there is no score to compare.");
            return string.Join(" ", lead);
        }

        // After is null when no second check was attempted, and unchecked when it was attempted
        // but could not read the computer. Both cases get the same sentence.
        if (r.After is null || !r.After.Checked)
        {
            lead.Add("The computer could not be checked again afterwards, so there is no after score.");
            return string.Join(" ", lead);
        }

        var before = r.Before.Score;
        var after = r.After.Score;

        // An equal score is only called unchanged when no item moved. If some item moved, the text
        // says the parts changed even though the total did not.
        if (before.Points == after.Points)
        {
            lead.Add(r.Items.Any(i => i.Outcome != ItemOutcome.StillToDo)
                ? "Health score " + after.Points + ", the same as before, although some of what makes it up changed. " +
                  "The details are below."
                : "Health score " + after.Points + ", the same as before.");
            return string.Join(" ", lead);
        }

        // From here the two totals differ.
        lead.Add($"Health score {before.Points} before, {after.Points} after.");

        // The whole difference can only be credited to a run that actually made space
        // free. A run that fixed something but freed none says so, rather than claiming
        // the move came from clearing space.
        var movedWithFreeSpace = r.Items.Any(i => i.Outcome == ItemOutcome.MoreFreeSpace);
        // Any of these outcomes means part of the difference has a cause other than free space.
        var beyondFreeSpace = r.Items.Any(i => i.Outcome == ItemOutcome.FixedByThisRun ||
                                              i.Outcome == ItemOutcome.ChangedOnItsOwn ||
                                              i.Outcome == ItemOutcome.CouldNotRecheck);

        // A fix by this run takes priority over the free-space wording, even when space was also
        // freed.
        if (r.FixedCount > 0)
            lead.Add(r.FixedCount == 1
                ? "This run fixed 1 of the things behind it."
                : $"This run fixed {r.FixedCount} of the things behind it.");
        else if (movedWithFreeSpace && !beyondFreeSpace)
            lead.Add("The difference is the free space this run made.");
        else if (movedWithFreeSpace)
            lead.Add("Part of the difference is the free space this run made. The rest did not come from this run.");
        else
            lead.Add("That change did not come from anything this run did. The details are below.");

        return string.Join(" ", lead);
    }

    // HTML-encode caller-supplied text before it goes into the page. The preview rows
    // and the report rows both come from elsewhere, and none of them is trusted as markup.
    private static string E(string? text) => WebUtility.HtmlEncode(text ?? "");
    /// <summary>
    /// Numbers use the reader's own culture, so 12345 may show as 12,345 or 12.345.
    /// </summary>
    private static string E(long number) => WebUtility.HtmlEncode(number.ToString(CultureInfo.CurrentCulture));

    public static string Render(RunReport r)
    {
        // The current culture sets both the date format and the number format for the whole page.
        var c = CultureInfo.CurrentCulture;   // local time and the reader's own number format
        var sb = new StringBuilder(32_768);

        // The "f" format is a full date with a short time, in local time.
        string LocalTime(DateTimeOffset t) => t.ToLocalTime().ToString("f", c);

        // The policy meta goes early in the head, ahead of the embedded style block it has to
        // allow.
        sb.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
        sb.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"")
          .Append(ContentSecurityPolicy).Append("\">\n");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        // Stops any referrer from being sent if a reader follows a link in the page.
        sb.Append("<meta name=\"referrer\" content=\"no-referrer\">\n");
        // The title is encoded as one string, so a computer name containing markup shows as text.
        sb.Append("<title>")
          .Append(E($"{r.Title}, {r.ComputerName}, {r.FinishedAt.ToLocalTime().ToString("d", c)}"))
          .Append("</title>\n");
        // The fixed stylesheet is appended without encoding. It is a constant and holds no caller
        // text.
        sb.Append("<style>\n").Append(Css).Append("</style>\n");
        sb.Append("</head>\n<body>\n<main>\n");

        // Head
        sb.Append("<header>\n");
        sb.Append("<p class=\"eyebrow\">Brightfix</p>\n");
        sb.Append("<h1>").Append(E(r.Title)).Append("</h1>\n");
        sb.Append("<p class=\"meta\">")
          .Append(E($"{r.ComputerName}, {LocalTime(r.FinishedAt)}, run by {r.RunBy}"))
          .Append("</p>\n");
        sb.Append("</header>\n");

        // The answer first, for the customer who will not read further
        sb.Append("<section class=\"headline\">\n");
        // The headline is plain text and is encoded like everything else that comes from the
        // report.
        sb.Append("<p>").Append(E(Headline(r))).Append("</p>\n");
        sb.Append("</section>\n");

        // Scores, with what they cover sitting beside them rather than down in a footnote
        sb.Append("<section>\n<h2>Health score</h2>\n<div class=\"scores\">\n");
        // Before and After use the same renderer. A missing or unchecked state shows "No score"
        // rather than being left out, so the two boxes always appear as a pair.
        AppendScore(sb, "Before", r.Before);
        AppendScore(sb, "After", r.After);
        sb.Append("</div>\n");
        sb.Append("<p class=\"note\">")
          .Append(E("The score covers antivirus, the firewall, Windows Update, drive health, " +
                    "free space, pending restarts, damage in Windows' own files, Windows' own " +
                    "stability record and, by a few points at most, devices that are not " +
                    "working. Temporary files, caches, startup programs, privacy settings, " +
                    "memory speed and event log errors never affect it."))
          .Append("</p>\n</section>\n");

        // What happened, or what a preview would have done
        if (r.Preview is not null)
        {
            AppendPreview(sb, r.Preview);
        }
        else
        {
            sb.Append("<section>\n<h2>What this run did</h2>\n");
            // With no actions, the wording depends only on whether the run stopped early.
            if (r.Actions.Count == 0)
            {
                sb.Append("<p>")
                  .Append(E(r.StoppedEarly ? "Nothing was changed before the run stopped."
                                           : "Nothing needed changing."))
                  .Append("</p>\n");
            }
            else
            {
                sb.Append("<table>\n<thead><tr><th>Tool</th><th>What happened</th>" +
                          "<th class=\"num\">Space freed</th></tr></thead>\n<tbody>\n");
                foreach (var a in r.Actions)
                {
                    sb.Append("<tr><td>").Append(E(a.Name))
                      .Append("</td><td>").Append(E(a.Summary));
                    // Errors are listed before warnings under each tool.
                    foreach (var err in a.Errors)
                        sb.Append("<br><span class=\"error\">").Append(E(err)).Append("</span>");
                    foreach (var w in a.Warnings)
                        sb.Append("<br><span class=\"muted\">").Append(E(w)).Append("</span>");
                    // A tool that freed zero bytes shows "None" rather than a formatted zero.
                    sb.Append("</td><td class=\"num\">")
                      .Append(E(a.BytesReclaimed > 0 ? ByteSize.Format(a.BytesReclaimed) : "None"))
                      .Append("</td></tr>\n");
                }
                sb.Append("</tbody>\n</table>\n");

                // The drive figures appear only when both checks recorded free space. The note
                // explains why they can differ from the total freed.
                if (r.Before.FreeBytes is { } freeBefore && r.After?.FreeBytes is { } freeAfter)
                {
                    sb.Append("<p class=\"note\">")
                      .Append(E($"Free space on the Windows drive went from " +
                                $"{ByteSize.Format(freeBefore)} to {ByteSize.Format(freeAfter)}. " +
                                $"Other programs use the drive too, so this can differ " +
                                $"a little from the space freed."))
                      .Append("</p>\n");
                }
            }
            sb.Append("</section>\n");
        }

        // What the two checks disagree about, in the customer's words
        sb.Append("<section>\n<h2>What changed</h2>\n");
        // This uses the same test as the headline, so the two never disagree about whether an
        // after check exists.
        if (r.After is null || !r.After.Checked)
        {
            sb.Append("<p>The computer could not be checked again after the run, so there is nothing to compare.</p>\n");
        }
        else if (!r.Items.Any(i => i.Outcome != ItemOutcome.StillToDo))
        {
            sb.Append("<p>Nothing that the score looks at changed during the run.</p>\n");
        }
        else
        {
            // Groups appear in this fixed order, and a group with no items is skipped entirely.
            // Only the groups that need a next step show reason and advice.
            AppendGroup(sb, r, ItemOutcome.FixedByThisRun, "Fixed by this run");
            AppendGroup(sb, r, ItemOutcome.MoreFreeSpace, "More free space",
                note: "Measured before and after the cleanup.");
            AppendGroup(sb, r, ItemOutcome.ChangedOnItsOwn, "Changed on its own",
                note: "These came right during the run without this run touching them. Windows " +
                      "keeps working in the background, for example updating virus definitions.");
            AppendGroup(sb, r, ItemOutcome.NewSinceStart, "New since the start",
                note: "These were fine when the run started and are not now.",
                showAdvice: true);
            AppendGroup(sb, r, ItemOutcome.CouldNotRecheck, "Could not check again",
                note: "These were issues before the run. The second check could not tell either " +
                      "way, so they are not counted as fixed.",
                showAdvice: true);
        }
        sb.Append("</section>\n");

        // What is still worth a look - straight off the same check that produced the score
        sb.Append("<section>\n<h2>Still worth a look</h2>\n");
        AppendStillToDo(sb, r);
        sb.Append("</section>\n");

        // The restore point, said plainly
        sb.Append("<section>\n<h2>Restore point</h2>\n");
        sb.Append("<p>").Append(E(RestorePointText(r))).Append("</p>\n");
        sb.Append("</section>\n");

        // How to get back
        sb.Append("<section>\n<h2>If Windows won't start</h2>\n<ol class=\"steps\">\n");
        foreach (var step in RecoverySteps(r))
            sb.Append("<li>").Append(E(step)).Append("</li>\n");
        sb.Append("</ol>\n</section>\n");

        // The detail, behind something the customer chose to open
        sb.Append("<details>\n<summary>Advanced details</summary>\n");
        AppendAdvanced(sb, r, LocalTime);
        sb.Append("</details>\n");

        sb.Append("<footer>")
          .Append(E($"Made by Brightfix {r.ToolVersion}. This report was saved on this " +
                    "computer and has not been sent anywhere."))
          .Append("</footer>\n");
        sb.Append("</main>\n</body>\n</html>\n");

        return sb.ToString();
    }

    /// <summary>
    /// Draws one score box. A band that is not one of the three known ones falls back to the grey
    /// "unchecked" look.
    /// </summary>
    private static void AppendScore(StringBuilder sb, string when, MachineState? state)
    {
        if (state is null || !state.Checked)
        {
            sb.Append("<div class=\"score unchecked\">")
              .Append("<span class=\"when\">").Append(E(when)).Append("</span>")
              .Append("<span class=\"points small\">No score</span>")
              .Append("<span class=\"band\">Not checked</span></div>\n");
            return;
        }

        var score = state.Score;
        var css = score.Band switch
        {
            HealthBand.Healthy => "healthy",
            HealthBand.NeedsAttention => "attention",
            HealthBand.AtRisk => "risk",
            _ => "unchecked",
        };

        sb.Append("<div class=\"score ").Append(css).Append("\">")
          .Append("<span class=\"when\">").Append(E(when)).Append("</span>")
          .Append("<span class=\"points\">").Append(E(score.Points)).Append("</span>")
          .Append("<span class=\"band\">").Append(E(score.BandLabel)).Append("</span>")
          .Append("</div>\n");
    }

    /// <summary>
    /// Lists the items with one outcome under a heading. Nothing at all is written when no item has
    /// that outcome.
    /// </summary>
    private static void AppendGroup(StringBuilder sb, RunReport r, ItemOutcome outcome,
        string title, string? note = null, bool showAdvice = false)
    {
        var items = r.Items.Where(i => i.Outcome == outcome).ToList();
        if (items.Count == 0) return;

        sb.Append("<h3>").Append(E(title)).Append("</h3>\n");
        if (note is not null)
            sb.Append("<p class=\"note\">").Append(E(note)).Append("</p>\n");

        sb.Append("<ul class=\"items\">\n");
        foreach (var item in items)
        {
            sb.Append("<li><div class=\"item-label\">").Append(E(item.Label)).Append("</div>");
            sb.Append("<div class=\"muted\">").Append(E(BeforeAndAfter(item))).Append("</div>");
            if (showAdvice)
                sb.Append("<p class=\"advice\">").Append(E(item.Reason)).Append(' ')
                  .Append(E(item.Advice)).Append("</p>");
            sb.Append("</li>\n");
        }
        sb.Append("</ul>\n");
    }

    /// <summary>
    /// Wording depends on which values are present. Only an after value reads "Now: ...". Neither
    /// value gives an empty line, which still renders as an empty div.
    /// </summary>
    private static string BeforeAndAfter(ReportItem item) => (item.ValueBefore, item.ValueAfter) switch
    {
        (var b, var a) when b is not null && a is not null => $"Before: {item.ValueBefore}. After: {item.ValueAfter}.",
        (var b, null) when b is not null => $"Before: {item.ValueBefore}. Not checked again.",
        (null, var a) when a is not null => $"Now: {item.ValueAfter}.",
        _ => "",
    };

    // What the after check still has open, taken straight from what the score looked at rather
    // than from whichever items happened to change state - so the two views cannot disagree.
    private static void AppendStillToDo(StringBuilder sb, RunReport r)
    {
        // The report's useful question is what still stands once the run was over - but with
        // no second check there is nothing to ask that of, and the first still says something.
        var current = r.After?.Checked == true ? r.After : r.Before.Checked ? r.Before : null;
        if (current is null)
        {
            sb.Append("<p>Health Check did not run, so there is nothing to list here.</p>\n");
            return;
        }
        // Deductions worth zero points are hidden here. The advanced breakdown below still lists
        // every deduction.
        var deductions = current.Score.Deductions.Where(d => d.Points > 0).ToList();

        // "Nothing else" needs both no deductions and nothing unchecked. Unchecked areas are not
        // counted as fine.
        if (deductions.Count == 0 && current.Score.NotChecked.Count == 0)
        {
            sb.Append("<p>Nothing else needs attention.</p>\n");
            return;
        }

        if (deductions.Count > 0)
        {
            sb.Append("<ul class=\"items\">\n");
            foreach (var d in deductions)
                sb.Append("<li><div class=\"item-label\">").Append(E(d.Label)).Append("</div>")
                  .Append("<div class=\"muted\">").Append(E(d.Value)).Append("</div>")
                  .Append("<p class=\"advice\">").Append(E(d.Reason)).Append(' ')
                  .Append(E(d.Advice)).Append("</p></li>\n");
            sb.Append("</ul>\n");
        }

        if (current.Score.NotChecked.Count > 0)
        {
            sb.Append("<h3>Could not be checked</h3>\n<ul>\n");
            foreach (var what in current.Score.NotChecked)
                sb.Append("<li>").Append(E(Capitalise(what))).Append("</li>\n");
            // The advice note is written only when some area could not be checked.
            sb.Append("</ul>\n<p class=\"note\">Running Brightfix as administrator usually answers these.</p>\n");
        }
    }

    private static void AppendPreview(StringBuilder sb, ReportPreview preview)
    {
        sb.Append("<section>\n<h2>What a Tune Up would do</h2>\n");
        sb.Append("<p>").Append(E("This is a preview, so nothing was run and nothing on this computer changed."))
          .Append("</p>\n");

        // An empty step list gets its own sentence instead of an empty table.
        if (preview.Steps.Count == 0)
        {
            sb.Append("<p>").Append(E("None of the Tune Up tools found anything to do.")).Append("</p>\n");
        }
        else
        {
            sb.Append("<table>\n<thead><tr><th>Tool</th><th>What it would do</th>" +
                      "<th class=\"num\">Space it would free</th></tr></thead>\n<tbody>\n");
            foreach (var s in preview.Steps)
            {
                sb.Append("<tr><td>").Append(E(s.Name))
                  .Append("</td><td>").Append(E(Words.Count(s.Changes, "change", "changes")))
                  .Append("</td><td class=\"num\">")
                  .Append(E(s.BytesToClear > 0 ? ByteSize.Format(s.BytesToClear) : "None"))
                  .Append("</td></tr>\n");
            }
            sb.Append("</tbody>\n</table>\n");
        }
        sb.Append("</section>\n");
    }

    // What a preview's headline says, in full. Figures it cannot measure are left out rather
    // than sent through ByteSize.Format.
    internal static string PreviewLine(ReportPreview preview) =>
        preview.BytesToClear > 0
            ? "Preview only, nothing was run. A Tune Up would clear about " +
              ByteSize.Format(preview.BytesToClear) + "."
            : preview.Changes > 0
                ? "Preview only, nothing was run. A Tune Up would make " +
                  Words.Count(preview.Changes, "change", "changes") + "."
                : "Preview only, nothing was run. A Tune Up found nothing to clear.";

    private static string RestorePointText(RunReport r)
    {
        // Preview is tested before the restore point, so a preview never reports one.
        if (r.IsPreview)
            return "This was a preview, so no restore point was made.";

        // With no restore point record, the text depends on whether any action ran.
        if (r.RestorePoint is null)
            return r.Actions.Count == 0
                ? "Nothing was changed, so no restore point was needed."
                : "No restore point was recorded for this run.";

        // For any outcome other than Created, the message stored with the restore point is shown
        // as it is.
        if (r.RestorePoint.Outcome != RestorePointOutcome.Created)
            return r.RestorePoint.Message;

        return "A restore point was made before anything was changed. It can put Windows " +
               "settings and system files back if something goes wrong later. Cleared " +
               "temporary files are not part of it.";
    }

    // How to get back when Windows itself will not start.
    internal static IReadOnlyList<string> RecoverySteps(RunReport r)
    {
        // The first two steps are always present. The restore point step is built from what this
        // run recorded.
        var steps = new List<string>
        {
            "Open the recovery screen. If Windows is running, hold down Shift while you choose " +
            "Power, then Restart. If Windows cannot start, it opens the recovery screen by " +
            "itself after failing a few times. You can also hold the power button to switch the " +
            "computer off while the Windows logo shows, twice in a row, and it opens on the " +
            "third start.",

            "Choose Troubleshoot, then Advanced options, then System Restore.",

            RestorePointStep(r),
        };

        // The heavier route is offered only when the check found it in good order. The BitLocker
        // step is always last.
        if (HasPointInTimeRestore(r))
        {
            steps.Add(
                "If that does not help, open the recovery screen again and choose Troubleshoot, " +
                "then Point-in-time restore. It takes the whole computer back to an earlier " +
                "time, including your files, so anything saved after that time is lost.");
        }

        steps.Add(
            "If the computer asks for a BitLocker recovery key, you can find it at " +
            "aka.ms/myrecoverykey after signing in with your Microsoft account on another device.");

        return steps;
    }

    // Which restore point to pick, named as precisely as this run knows it.
    internal static string RestorePointStep(RunReport r)
    {
        var point = r.RestorePoint;

        // When no description is available, the step falls back to the run's start time alone. The
        // "g" format gives a short date and time in local time.
        if (point is not null && point.Outcome == RestorePointOutcome.Created)
        {
            var made = r.StartedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            var named = point.Description;
            // An empty description is treated like a missing one, so the step never shows empty
            // quotes.
            return named is not null && named.Length > 0
                ? $"Pick the restore point called \"{named}\", which Brightfix made on {made} " +
                  "before this run, and follow the steps on screen."
                : $"Pick the restore point Brightfix made on {made}, before this run, and follow " +
                  "the steps on screen.";
        }

        // One already existed, so use it - but only the one that predates this run. Asked
        // after the changes, "the most recent" can name the one this run just made, because
        // Windows quietly declines to make another inside its frequency limit. Falling
        // through when Description is empty keeps that failure out of the wording above.
        if (point is not null && point.Outcome == RestorePointOutcome.SuppressedByFrequencyLimit &&
            point.Description is { Length: > 0 } earlier)
        {
            return $"Pick the restore point called \"{earlier}\", the one Windows kept from before " +
                   "this run, and follow the steps on screen.";
        }

        // Used when no restore point was recorded, or the one recorded cannot be named.
        return "Pick a restore point from before the problem started and follow the steps on screen.";
    }

    // Only a good point-in-time restore finding offers that heavier route.
    private static bool HasPointInTimeRestore(RunReport r)
    {
        // After is preferred and Before is the fallback. Before is used even when it was not
        // checked, in which case its findings decide.
        var state = r.After is not null && r.After.Checked ? r.After : r.Before;
        // A single finding key and a Good severity are both needed before the step is added.
        return state.HealthFindings.Any(f => f.Key == "recovery.pitr" &&
                                             f.Severity == FindingSeverity.Good);
    }

    private static void AppendAdvanced(StringBuilder sb, RunReport r, Func<DateTimeOffset, string> when)
    {
        // Every label and value is encoded, so machine fields from elsewhere render as text.
        void Row(string label, string value)
        {
            sb.Append("<tr><th scope=\"row\">").Append(E(label)).Append("</th><td>")
              .Append(E(value)).Append("</td></tr>\n");
        }

        sb.Append("<h3>This computer and this run</h3>\n<table>\n<tbody>\n");
        Row("Computer name", r.ComputerName);
        foreach (var f in r.Machine)
            Row(f.Label, f.Value);
        Row("Run by", r.RunBy);
        Row("Started", when(r.StartedAt));
        Row("Finished", when(r.FinishedAt));
        Row("Brightfix version", r.ToolVersion);
        // Optional rows appear only when a value exists. An empty restore point detail is skipped.
        if (r.LogPath is not null) Row("Log file", r.LogPath);
        if (r.RestorePoint?.SequenceNumber is { } seq)
            Row("Restore point number", seq.ToString(CultureInfo.InvariantCulture));
        if (r.RestorePoint?.Detail is { Length: > 0 } detail)
            Row("Restore point detail", detail);
        sb.Append("</tbody>\n</table>\n");

        // The full numbers: every point given away, what could not be checked, and
        // which of them shared one deduction between them.
        sb.Append("<h3>Score breakdown</h3>\n");
        AppendBreakdown(sb, "Before", r.Before);
        AppendBreakdown(sb, "After", r.After);

        // Everything the check found, straight off the same probes that produced the score.
        // After the run is what a reader came to ask about; before it is what changed.
        var shown = r.After is { Checked: true } ? r.After : r.Before;
        if (shown.Checked)
        {
            // The reference test tells which state was chosen, so the heading names the right
            // check.
            var heading = ReferenceEquals(shown, r.After) ? "Everything Health Check found after the run"
                                                          : "Everything Health Check found before the run";
            sb.Append("<h3>").Append(E(heading)).Append("</h3>\n");
            sb.Append("<table class=\"findings\">\n<thead><tr><th>Area</th><th>Check</th>" +
                      "<th>Result</th><th>Status</th></tr></thead>\n<tbody>\n");
            foreach (var f in shown.HealthFindings)
            {
                sb.Append("<tr><td>").Append(E(f.Group))
                  .Append("</td><td>").Append(E(f.Label))
                  .Append("</td><td>").Append(E(f.Value));
                // A detail that is blank or only whitespace adds no second line.
                if (!string.IsNullOrWhiteSpace(f.Detail))
                    sb.Append("<br><span class=\"muted\">").Append(E(f.Detail)).Append("</span>");
                sb.Append("</td><td>").Append(E(SeverityWord(f.Severity))).Append("</td></tr>\n");
            }
            sb.Append("</tbody>\n</table>\n");
        }
    }

    private static void AppendBreakdown(StringBuilder sb, string when, MachineState? state)
    {
        if (state is null || !state.Checked)
        {
            sb.Append("<p class=\"note\">").Append(E($"{when}: not checked.")).Append("</p>\n");
            return;
        }

        var score = state.Score;
        // Each state gets a summary line even when it has no deductions to list.
        var line = $"{when}: {score.Points}, {score.BandLabel}.";
        if (score.NotChecked.Count > 0)
            line += " Could not check " + string.Join("; ", score.NotChecked) + ".";
        sb.Append("<p class=\"note\">").Append(E(line)).Append("</p>\n");

        if (score.Deductions.Count == 0) return;

        sb.Append("<table>\n<thead><tr><th>Check</th><th>Result</th><th class=\"num\">Points</th></tr></thead>\n<tbody>\n");
        foreach (var d in score.Deductions)
        {
            sb.Append("<tr><td>").Append(E(d.Label)).Append("</td><td>").Append(E(d.Value));
            // A deduction shared with a related check is still listed, with a note that its points
            // count only once.
            if (d.AlreadyCounted)
                sb.Append("<br><span class=\"muted\">Counted once, together with a related check.</span>");
            // Points are shown negated, so a deduction of 5 reads -5.
            sb.Append("</td><td class=\"num\">").Append(E(-d.Points)).Append("</td></tr>\n");
        }
        sb.Append("</tbody>\n</table>\n");
    }

    /// <summary>
    /// Any severity not named here reads "For information".
    /// </summary>
    private static string SeverityWord(FindingSeverity severity) => severity switch
    {
        FindingSeverity.Good => "Fine",
        FindingSeverity.Warning => "Worth a look",
        FindingSeverity.Problem => "Problem",
        _ => "For information",
    };

    /// <summary>
    /// An empty string is returned as it is. Otherwise only the first character is raised, using
    /// the reader's culture.
    /// </summary>
    private static string Capitalise(string text) =>
        text.Length == 0 ? text : char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..];
}
