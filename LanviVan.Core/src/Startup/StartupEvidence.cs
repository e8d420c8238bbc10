using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Xml.Linq;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Startup;

/// <summary>
/// Reads what advising a start-up point needs from this PC: whether a
/// program file, a service or a scheduled task is there, and which
/// start-up points Windows noted as slowing startup. Kept apart from the
/// advisor so that one stays a pure function of data.
/// </summary>
[SupportedOSPlatform("windows")]
public static class StartupEvidence
{
    /// <summary>
    /// Where Windows writes the startup diagnostics, and how
    /// many days back slow-start records are accepted from.
    /// </summary>
    private const string DiagnosticsLog = "Microsoft-Windows-Diagnostics-Performance/Operational";
    /// <summary>
    /// In milliseconds for the XPath timediff filter: 60 days is 5,184,000,000, which is why lookBackMs
    /// is a long.
    /// </summary>
    private const int LookBackDays = 60;

    public static StartupFacts ForThisComputer(
        ActionLogger? logger = null,
        string moduleId = "startup-manager")
    {
        var serviceNames = ReadServiceNames(logger, moduleId);
        // Services are listed once here and then checked from memory, while each scheduled-task
        // question opens its own Task Scheduler connection.
        return new StartupFacts
        {
            FileExists = File.Exists,
            ServiceExists = serviceNames.Contains,
            ScheduledTaskExists = name => ScheduledTaskExists(name, logger, moduleId),
            SlowStarts = ReadSlowStarts(logger, moduleId),
            SlowServices = ReadSlowServices(logger, moduleId)
        };
    }

    /// <summary>
    /// Reads Windows' startup diagnostics — event ID 101 in
    /// Microsoft-Windows-Diagnostics-Performance/Operational, which
    /// Windows writes when a start-up point made startup take noticeably
    /// longer — and keeps the most recent note per program.
    ///
    /// Read-only and resilient: a missing log or a blocked
    /// query reads as empty rather than as a failure.
    /// </summary>
    public static IReadOnlyDictionary<string, SlowStartNote> ReadSlowStarts(
        ActionLogger? logger = null,
        string moduleId = "startup-manager")
    {
        var slow = new Dictionary<string, SlowStartNote>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var lookBackMs = (long)TimeSpan.FromDays(LookBackDays).TotalMilliseconds;
            var query = "*[System[EventID=101 and TimeCreated[" +
                        $"timediff(@SystemTime) <= {lookBackMs}]]]";
            using var reader = new EventLogReader(new EventLogQuery(
                DiagnosticsLog, PathType.LogName, query));
            EventRecord? record;
            // At most 500 distinct paths are kept; later records stop being read once the cap is
            // reached, whatever their dates.
            while ((record = reader.ReadEvent()) is not null && slow.Count < 500)
            {
                using (record)
                {
                    if (record.TimeCreated is not { } when)
                    {
                        continue;
                    }

                    if (ParseSlowStart(record.ToXml(), when) is not { } note)
                    {
                        continue;
                    }

                    // Events are not assumed to arrive in date order, so the newer of two notes
                    // for the same path is kept by comparing dates.
                    if (!slow.TryGetValue(note.path, out var kept) ||
                        kept.WhenLocal < note.slow.WhenLocal)
                    {
                        slow[note.path] = note.slow;
                    }
                }
            }
        }
        catch (Exception ex) when (
            ex is EventLogException or UnauthorizedAccessException or InvalidOperationException)
        {
            logger?.Debug(
                $"Could not read {DiagnosticsLog}: {ex.Message}",
                moduleId);
        }

        return slow;
    }

    /// <summary>
    /// Windows-service slow-start notes (event ID 103 of the
    /// same log), keyed by every name the record gives the service, so
    /// the service rows can be matched too. The newest note per name is
    /// kept. Read-only and resilient exactly like <see cref="ReadSlowStarts"/>.
    /// </summary>
    public static IReadOnlyDictionary<string, SlowStartNote> ReadSlowServices(
        ActionLogger? logger = null,
        string moduleId = "startup-manager")
    {
        var slow = new Dictionary<string, SlowStartNote>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var lookBackMs = (long)TimeSpan.FromDays(LookBackDays).TotalMilliseconds;
            var query = "*[System[EventID=103 and TimeCreated[" +
                        $"timediff(@SystemTime) <= {lookBackMs}]]]";
            using var reader = new EventLogReader(new EventLogQuery(
                DiagnosticsLog, PathType.LogName, query));
            EventRecord? record;
            // The 500 cap counts names, not records, so a record with three names uses up to three
            // slots.
            while ((record = reader.ReadEvent()) is not null && slow.Count < 500)
            {
                using (record)
                {
                    if (record.TimeCreated is not { } when)
                    {
                        continue;
                    }

                    if (ParseSlowService(record.ToXml(), when) is not { } parsed)
                    {
                        continue;
                    }

                    // One record can give a service up to three keys, and each keeps its own
                    // newest note, so names shared across records resolve independently.
                    foreach (var name in parsed.keys)
                    {
                        if (!slow.TryGetValue(name, out var kept) ||
                            kept.WhenLocal < parsed.slow.WhenLocal)
                        {
                            slow[name] = parsed.slow;
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (
            ex is EventLogException or UnauthorizedAccessException or InvalidOperationException)
        {
            logger?.Debug(
                $"Could not read {DiagnosticsLog} for services: {ex.Message}",
                moduleId);
        }

        return slow;
    }

    /// <summary>
    /// Event 103's payload: the service's names in Name,
    /// ServiceName and FriendlyName, and the extra start-up time in
    /// DegradationTime. A record naming no service, or malformed XML,
    /// is treated like an absent note.
    /// </summary>
    internal static (IReadOnlyList<string> keys, SlowStartNote slow)? ParseSlowService(
        string xml,
        DateTime whenLocal)
    {
        try
        {
            var document = XDocument.Parse(xml);
            var data = document
                .Descendants()
                .Where(e => e.Name.LocalName == "Data")
                .GroupBy(e => (string?)e.Attribute("Name") ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);

            var keys = new[] { "Name", "ServiceName", "FriendlyName" }
                .Select(k => data.TryGetValue(k, out var value) ? value.Trim() : null)
                .Where(v => !string.IsNullOrEmpty(v))
                .Select(v => v!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (keys.Count == 0)
            {
                return null;
            }

            // A missing, non-numeric or non-positive DegradationTime still gives a note, with zero
            // delay, so the date is shown as "0.0 seconds slower".
            var amount = data.TryGetValue("DegradationTime", out var text) &&
                         long.TryParse(text, out var degradation) &&
                         degradation > 0
                ? TimeSpan.FromMilliseconds(degradation)
                : TimeSpan.Zero;

            return (keys, new SlowStartNote(whenLocal, amount));
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Event 101's payload: the start-up point's path in
    /// <c>Path</c> and the extra start-up time, in milliseconds, in
    /// <c>DegradationTime</c>. A record without a path is not evidence
    /// about any row.
    /// </summary>
    internal static (string path, SlowStartNote slow)? ParseSlowStart(string xml, DateTime whenLocal)
    {
        try
        {
            var document = XDocument.Parse(xml);
            // Unlike ParseSlowService, a repeated Data name here throws an ArgumentException,
            // which the XmlException handler does not catch.
            var data = document
                .Descendants()
                .Where(e => e.Name.LocalName == "Data")
                .ToDictionary(e => (string?)e.Attribute("Name") ?? string.Empty, e => e.Value,
                    StringComparer.OrdinalIgnoreCase);

            if (!data.TryGetValue("Path", out var path) || string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            var amount = data.TryGetValue("DegradationTime", out var text) &&
                         long.TryParse(text, out var degradation) &&
                         degradation > 0
                ? TimeSpan.FromMilliseconds(degradation)
                : TimeSpan.Zero;

            // The key is trimmed so stray whitespace in the event does not stop it matching the
            // row's path.
            return (path.Trim(), new SlowStartNote(whenLocal, amount));
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    private static HashSet<string> ReadServiceNames(ActionLogger? logger, string moduleId)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Each controller is disposed right after its name is read; only the names are kept.
            foreach (var service in ServiceController.GetServices())
            {
                using (service)
                {
                    names.Add(service.ServiceName);
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or
                                        System.ComponentModel.Win32Exception)
        {
            // When services cannot be listed the set stays empty, so every service-based OnlyIf
            // check reads as not present.
            logger?.Debug($"Could not list services: {ex.Message}", moduleId);
        }

        return names;
    }

    /// <summary>
    /// Late-bound so that a machine without Task Scheduler produces no
    /// finding rather than a crash. The task's contents are not read: only
    /// whether the named task exists.
    /// </summary>
    private static bool ScheduledTaskExists(string name, ActionLogger? logger, string moduleId)
    {
        object? service = null;
        try
        {
            var type = Type.GetTypeFromProgID("Schedule.Service");
            if (type is null)
            {
                return false;
            }

            service = Activator.CreateInstance(type);
            if (service is null)
            {
                return false;
            }

            dynamic sched = service;
            sched.Connect();
            // Only the root task folder is searched, so a task in a subfolder reads as absent.
            dynamic folder = sched.GetFolder("\\");
            try
            {
                return folder.GetTask(name) is not null;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // GetTask throws a COMException for a task that is not there, which here simply
                // means "not present".
                return false;
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or
                                        InvalidCastException or
                                        UnauthorizedAccessException or
                                        Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            logger?.Debug($"Could not ask Task Scheduler about {name}: {ex.Message}", moduleId);
            return false;
        }
        finally
        {
            if (service is not null
                && System.Runtime.InteropServices.Marshal.IsComObject(service))
            {
                // Releases the scheduler object on every path, including early returns and
                // failures.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(service);
            }
        }
    }
}
