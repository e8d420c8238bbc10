using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.Versioning;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Diagnostics;

/// <summary>What Windows logged in a window.</summary>
/// <param name="Events">The rows, parsed from their own XML before the reader moved on.</param>
/// <param name="Truncated">True when the log held more than the cap inside the window, and the oldest were dropped.</param>
public sealed record EventScan(IReadOnlyList<LoggedEvent> Events, bool Truncated);

/// <summary>
/// Reads an event log for a window, an XPath query against the events' creation times, XML off the record.
/// </summary>
/// <remarks>
/// Events are read newest first. Rows beyond the detail cap, or whose XML could not be read, keep
/// only the record's own provider, ID, level and time.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class EventLogScan
{
    /// <summary>The cap below which full detail is parsed for a row.</summary>
    public const int MaxDetailedEvents = 500;

    /// <summary>Maximum events to retrieve (protection against rogue logs).</summary>
    public const int MaxTotalEvents = 20000;

    /// <summary>Scans an event log for events filtered by provider and event ID.</summary>
    /// <param name="log">The log name.</param>
    /// <param name="systemFilter">The XPath System predicate, already parenthesised, joined with <c>and</c>.</param>
    /// <param name="sinceUtc">The start of the window.</param>
    /// <param name="logger">Logger for debugging.</param>
    /// <param name="moduleId">Module identifier for logging.</param>
    /// <param name="accept">
    /// An optional decision made from the provider and event number alone, before any XML is parsed.
    /// </param>
    /// <param name="maxDetailed">The cap below which full detail is parsed for a row.</param>
    /// <param name="maxTotal">The hard cap on how many rows are read at all.</param>
    /// <param name="cancellationToken">Cancels the read.</param>
    /// <returns>The events, or null when the log could not be read.</returns>
    public static EventScan? Read(string log, string systemFilter, DateTime sinceUtc, ActionLogger? logger, string moduleId, Func<string, int, bool>? accept = null, int maxDetailed = MaxDetailedEvents, int maxTotal = MaxTotalEvents, CancellationToken cancellationToken = default)
    {
        try
        {
            // The window start is written as UTC with milliseconds and a Z suffix, using invariant
            // digits, because that is the form the SystemTime comparison in the query expects; a
            // local or culture-formatted time would shift or break the filter.
            var start = sinceUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

            // The caller's predicate is wrapped in its own parentheses so that an or inside it
            // cannot escape the and with the time condition.
            var query = $"*[System[({systemFilter}) and TimeCreated[@SystemTime>='{start}']]]";
            // Reverse direction makes the reader return newest first, so when a cap is hit it is
            // the oldest rows that get dropped.
            var queryObj = new EventLogQuery(log, PathType.LogName, query) { ReverseDirection = true };

            using var reader = new EventLogReader(queryObj);
            var events = new List<LoggedEvent>();
            var truncated = false;

            for (var eventRecord = reader.ReadEvent(); eventRecord is not null; eventRecord = reader.ReadEvent())
            {
                // Each record holds a native handle, and disposing it per iteration keeps a long
                // read from holding thousands of them open.
                using (eventRecord)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var provider = eventRecord.ProviderName ?? string.Empty;

                    // Rows rejected here are skipped before the caps are checked, so they count
                    // toward neither cap and cost no XML parsing.
                    if (accept is not null && !accept(provider, eventRecord.Id))
                    {
                        continue;
                    }

                    // Truncation is flagged only when one more accepted row exists past the cap,
                    // so a log holding exactly maxTotal rows is not marked truncated.
                    if (events.Count >= maxTotal)
                    {
                        truncated = true;
                        break;
                    }

                    LoggedEvent? detail = null;

                    // Only the first maxDetailed accepted rows, the newest, are parsed in full;
                    // with the defaults rows 501 to 20000 keep just the identity fields.
                    if (events.Count < maxDetailed)
                    {
                        // XML comes off the record, parsed before the reader moves.
                        try
                        {
                            detail = EventXml.Parse(eventRecord.ToXml());
                        }
                        catch (EventLogException)
                        {
                            // A record whose XML cannot be read keeps its basic fields instead of
                            // failing the whole scan.
                            detail = null;
                        }
                    }

                    // The record's own identity is used for anything that did not parse.
                    events.Add(detail
                        ?? new LoggedEvent
                        {
                            Provider = provider,
                            EventId = eventRecord.Id,
                            Level = eventRecord.Level,
                            TimeUtc = eventRecord.TimeCreated?.ToUniversalTime() ?? DateTime.MinValue,
                            Channel = log,
                        });
                }
            }

            // The list stays in newest-first order as read.
            return new EventScan(events, truncated);
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or InvalidOperationException)
        {
            // One log missing or unreadable is not a reason to lose the rest of the screen.
            logger?.Debug($"Could not read the {log} log for {systemFilter}: {ex.Message}", moduleId);
            // Null tells the caller the log itself could not be read, as distinct from a readable
            // log with no rows in the window.
            return null;
        }
    }
}
