using System;
using System.Collections.Generic;
using System.Linq;
using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Diagnostics
{
    public static class EventTriageRules
    {
        public const string SystemLog = "System";
        public const string ApplicationLog = "Application";
        public const string DefenderLog = "Microsoft-Windows-Windows Defender/Operational";

        // The advice is the same each time on purpose: a person should not have to read a
        // different sentence before every row.
        private const string DriveAdvice = "Back up your files first. Then run Disk Check and look at the drive's health in Memory and Devices. Check the cable if it is an external drive.";

        private const string HardwareAdvice = "A few now and then are harmless. If they keep coming, check for overheating, turn off overclocking and XMP or EXPO, and update the BIOS.";

        private const string ServiceAdvice = "If something you use is not working, restart the computer. If the same service keeps failing, reinstall or update the program it belongs to.";

        /// <summary>
        /// Tries each name in order and returns the first non-empty value; Get already turns empty
        /// strings into null.
        /// </summary>
        private static string? First(LoggedEvent e, params string[] names) => names.Select(e.Get).FirstOrDefault(v => v is not null);

        // A service event names the service in its first value.
        private static string? Service(LoggedEvent e) => e.Get("param1") ?? e.At(0);

        /// <summary>
        /// Named volume fields are tried before falling back to the first positional value.
        /// </summary>
        private static string? Volume(LoggedEvent e) => First(e, "DriveName", "VolumeName", "DeviceName") ?? e.At(0);

        /// <summary>
        /// The error source is only used when no device name is present, and is prefixed so the
        /// reader does not take it for a device.
        /// </summary>
        private static string? HardwareSource(LoggedEvent e) => First(e, "PrimaryDeviceName", "DeviceName") ?? (e.Get("ErrorSource") is { } source ? "error source " + source : null);

        /// <summary>
        /// A parsed code of zero gets its own wording rather than a label; an unparsable or missing
        /// code yields no culprit.
        /// </summary>
        private static string? StopCodeOf(LoggedEvent e) => EventXml.ParseNumber(e.Get("BugcheckCode")) is { } code ? code == 0 ? "no stop code recorded" : StopCodes.Label((uint)code) : null;

        /// <summary>
        /// Named P1 is tried first, then position 5, then the report's event name, then position 2.
        /// </summary>
        private static string? WerApp(LoggedEvent e) => e.Get("P1") ?? e.At(5) ?? e.Get("EventName") ?? e.At(2);

        // What the computer found, for one rule, against a set of events already read. Kept
        // apart from the reading so it can be tested without the event log: the thing that
        // must not be wrong is how many were counted.
        public static TriageOutcome Summarize(TriageRule rule, IEnumerable<LoggedEvent> events, DateTime nowUtc, bool countIsFloor = false, int keepNewest = 5)
        {
            var since30 = nowUtc.AddDays(-30);
            var since7 = nowUtc.AddDays(-7);
            // A five minute margin past now keeps events whose clock runs slightly ahead of
            // nowUtc; anything later is dropped. Sorted newest first, so index 0 is the last seen
            // and the final index the first seen.
            var matched = events.Where(e => rule.Matches(e) && e.TimeUtc >= since30 && e.TimeUtc <= nowUtc.AddMinutes(5)).OrderByDescending(e => e.TimeUtc).ToList();

            string? topOffender = null;
            var topCount = 0;
            // A rule with no Offender, or a count-only rule, leaves the culprit null and its count
            // zero.
            if (rule.Offender is not null && !rule.CountOnly)
            {
                // Ties in count go to the name that sorts first, ignoring case, so the same events
                // always name the same culprit. Names differing only in case count as one, and the
                // first spelling met becomes the key.
                var strongest = matched.Select(rule.Offender).Where(o => !string.IsNullOrWhiteSpace(o)).GroupBy(o => o!, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                if (strongest is not null)
                {
                    topOffender = strongest.Key;
                    topCount = strongest.Count();
                }
            }

            var severity = rule.Severity;
            // Noise rules, and rules whose every match is Information or Verbose, drop to Info
            // whatever the rule's own severity.
            if (rule.Noise || (matched.Count > 0 && matched.All(e => e.IsInformational)))
            {
                severity = FindingSeverity.Info;
            }
            // Checked after the Info downgrade so that an empty result always ends as Good, even
            // for a noise rule.
            if (matched.Count == 0)
            {
                severity = FindingSeverity.Good;
            }

            return new TriageOutcome(
                rule,
                matched.Count(e => e.TimeUtc >= since7),
                matched.Count,
                matched.Count > 0 ? matched[^1].TimeUtc : null,
                matched.Count > 0 ? matched[0].TimeUtc : null,
                topOffender,
                topCount,
                severity,
                rule.CountOnly ? [] : matched.Take(keepNewest).ToList(),
                countIsFloor);
        }

        // The number shown for a row: every row shows its 30 day count, no matter where the
        // rule reads from.
        public static string CountText(TriageOutcome o)
        {
            // CountIsFloor marks a count read from a capped or partial read, so the number is
            // shown as a lower bound.
            var floor = o.CountIsFloor ? "At least " : "";
            // When every match fell in the last week the text reads "all this week" instead of
            // repeating the number, e.g. "3 in 30 days (all this week)"; with none at all it also
            // reads "0 in 30 days (all this week)".
            var week = o.Last7 == o.Last30 ? "all this week" : $"{o.Last7} this week";
            return $"{floor}{o.Last30} in 30 days ({week})";
        }

        public static string NoteText(TriageOutcome o)
        {
            var note = o.Rule.Meaning;
            if (o.TopOffender is not null)
            {
                // The count is added only when the culprit appeared more than once, e.g. "Drive:
                // E: (4 times)." but "Drive: E:.".
                note += $" {o.Rule.OffenderWord}: {o.TopOffender}{(o.TopOffenderCount > 1 ? $" ({o.TopOffenderCount} times)." : ".")}";
            }
            return note + " " + o.Rule.Advice;
        }

        // The report says what the computer counted. It quotes the source event ids: "Disk
        // Check" alone invites the reader to run it again and call it proof.
        public static string DetailText(TriageOutcome o, int maxLength = 2000)
        {
            var lines = new List<string>
            {
                $"{o.Rule.Log}: {string.Join(" or ", o.Rule.Providers)}, event {string.Join(", ", o.Rule.EventIds)}",
                "Rule: " + o.Rule.Key + (o.Rule.Noise ? " (known noise)" : "")
            };
            if (o.FirstSeenUtc is { } first)
            {
                lines.Add($"First seen (UTC): {first:yyyy-MM-dd HH:mm}");
            }
            if (o.LastSeenUtc is { } last)
            {
                lines.Add($"Last seen (UTC): {last:yyyy-MM-dd HH:mm}");
            }
            if (o.TopOffender is { } offender)
            {
                // The culprit's count is shown against the 30 day total, e.g. "E: (4 of 9)".
                lines.Add($"Top offender: {offender} ({o.TopOffenderCount} of {o.Last30})");
            }
            foreach (var e in o.Newest)
            {
                // A missing level is shown as "?", and each event's data is cut to 240 characters.
                lines.Add($"{e.TimeUtc:yyyy-MM-dd HH:mm:ss}Z {e.Provider} {e.EventId} level {e.Level?.ToString() ?? "?"}: {e.DataLine(240)}");
            }
            var text = string.Join(Environment.NewLine, lines);
            // Cutting at maxLength minus 3 keeps the result at exactly maxLength with the dots;
            // maxLength must be at least 3 or the range throws.
            return text.Length > maxLength ? text[..(maxLength - 3)] + "..." : text;
        }

        // These are the rows of the triage table. The wording matters as much as the rule:
        // it is shown to a person who will not open a log book.

        private static readonly string[] Disk = ["disk"];
        private static readonly string[] Ntfs = ["Ntfs", "Microsoft-Windows-Ntfs"];
        private static readonly string[] Whea = ["Microsoft-Windows-WHEA-Logger"];
        private static readonly string[] Scm = ["Service Control Manager"];
        private static readonly string[] Defender = ["Microsoft-Windows-Windows Defender"];

        /// <summary>
        /// Each key should be unique; it is what the detail text quotes as the rule.
        /// </summary>
        public static IReadOnlyList<TriageRule> All { get; } =
        [
            // ----- The drive -----

            new TriageRule("disk.bad-block", SystemLog, Disk, [7],
                "A drive has damaged areas",
                "Windows found a bad block on a drive. The drive may be starting to fail.",
                DriveAdvice, FindingSeverity.Problem)
            { Offender = e => e.At(0), OffenderWord = "Drive" },

            new TriageRule("disk.paging-error", SystemLog, Disk, [51],
                "A drive had trouble reading or writing",
                "Windows hit an error while moving data to or from a drive. A failing drive, a loose cable or unplugging a USB drive can cause it.",
                DriveAdvice, FindingSeverity.Warning)
            { Offender = e => e.At(0), OffenderWord = "Drive" },

            new TriageRule("disk.retried", SystemLog, Disk, [153],
                "A drive needed retries",
                "A read or write had to be tried again. A few are harmless; many point to a drive or cable problem.",
                DriveAdvice, FindingSeverity.Warning)
            { Offender = e => e.At(0), OffenderWord = "Drive" },

            new TriageRule("ntfs.corruption", SystemLog, Ntfs, [55],
                "File system damage was found",
                "Windows found damage in the way files are stored on a drive.",
                "Back up your files, then run Disk Check to repair the file system.", FindingSeverity.Problem)
            { Offender = Volume, OffenderWord = "Drive" },

            new TriageRule("ntfs.needs-repair", SystemLog, Ntfs, [98],
                "A drive needed a file system check",
                "Windows checked a drive's file system. When it says the drive needs repair, Disk Check fixes it.",
                "Run Disk Check on the drive named here.", FindingSeverity.Warning)
            { Offender = Volume, OffenderWord = "Drive" },

            new TriageRule("ntfs.transaction", SystemLog, Ntfs, [137],
                "The file system could not finish a change",
                "Windows could not complete a change to its file records. It is usually harmless once, and worth a Disk Check if it repeats.",
                "Run Disk Check if this keeps happening.", FindingSeverity.Warning)
            { Offender = Volume, OffenderWord = "Drive" },

            // ----- Hardware -----
            // WHEA is the hardware telling you the truth: PCIe, processor and memory errors.
            // Corrected errors on their own are noise, but repeated ones are how you find a
            // dying part before it kills a drive.

            new TriageRule("whea.pcie", SystemLog, Whea, [17],
                "A device reported errors it corrected",
                "A PCI Express device, such as a graphics card, drive or network card, reported errors and fixed them.",
                HardwareAdvice, FindingSeverity.Warning)
            { Offender = HardwareSource, OffenderWord = "Device" },

            new TriageRule("whea.fatal", SystemLog, Whea, [18],
                "A serious hardware error",
                "The processor, memory or another part reported an error it could not fix. Windows had to stop.",
                HardwareAdvice, FindingSeverity.Problem)
            { Offender = HardwareSource, OffenderWord = "Source" },

            new TriageRule("whea.processor", SystemLog, Whea, [19],
                "The processor reported errors it corrected",
                "The processor found and fixed errors. Heat, overclocking or a BIOS issue are common causes when it happens often.",
                HardwareAdvice, FindingSeverity.Warning)
            { Offender = HardwareSource, OffenderWord = "Source" },

            new TriageRule("whea.memory", SystemLog, Whea, [47],
                "Memory reported errors it corrected",
                "The memory found and fixed errors. Often a sign memory is failing or set to run faster than it can.",
                "Test the memory with Windows Memory Diagnostic, and try without XMP or EXPO.", FindingSeverity.Warning)
            { Offender = HardwareSource, OffenderWord = "Source" },

            // ----- Services -----
            // A service is a program that runs without anyone opening it, started when
            // Windows starts. These say something you use did not start or closed badly.

            new TriageRule("scm.start-failed", SystemLog, Scm, [7000],
                "A service could not start",
                "A background service failed to start. Often it belongs to a program that was removed or needs updating.",
                ServiceAdvice, FindingSeverity.Warning)
            { Offender = Service, OffenderWord = "Service" },

            new TriageRule("scm.dependency", SystemLog, Scm, [7001],
                "A service could not start because another failed",
                "A background service needs another one, and that one did not start.",
                ServiceAdvice, FindingSeverity.Warning)
            { Offender = Service, OffenderWord = "Service" },

            new TriageRule("scm.timeout", SystemLog, Scm, [7009],
                "A service was too slow to start",
                "A background service did not answer in time while Windows was starting. A slow drive or a busy start can cause it.",
                ServiceAdvice, FindingSeverity.Warning)
            { Offender = e => e.Get("param2") ?? e.At(1), OffenderWord = "Service" },

            new TriageRule("scm.stopped-error", SystemLog, Scm, [7023],
                "A service stopped with an error",
                "A background service ended with an error.",
                ServiceAdvice, FindingSeverity.Warning)
            { Offender = Service, OffenderWord = "Service" },

            new TriageRule("scm.crashed", SystemLog, Scm, [7031, 7034],
                "A service crashed",
                "A background service stopped unexpectedly. Windows restarts some of them by itself.",
                ServiceAdvice, FindingSeverity.Warning)
            { Offender = Service, OffenderWord = "Service" },

            // ----- Programs -----
            // What someone sees as "the computer crashed" is usually the open program
            // closing, or a program that stopped answering. This is where they look next.

            new TriageRule("app.crash", ApplicationLog, ["Application Error"], [1000],
                "Programs crashed",
                "A program closed because of an error.",
                "Update the program named here. If it keeps crashing, repair or reinstall it.", FindingSeverity.Warning)
            { Offender = e => e.Get("AppName") ?? e.At(0), OffenderWord = "Program" },

            new TriageRule("app.hang", ApplicationLog, ["Application Hang"], [1002],
                "Programs stopped responding",
                "A program froze and was closed.",
                "Update the program named here. Closing other programs or adding memory can help if it happens often.", FindingSeverity.Warning)
            { Offender = e => e.Get("AppName") ?? e.At(0), OffenderWord = "Program" },

            new TriageRule("wer.report", ApplicationLog, ["Windows Error Reporting"], [1001],
                "Problem reports",
                "Windows wrote a problem report, usually for a program that crashed or froze. These go along with the crashes above.",
                "Nothing to do on its own. The program named here is the one to look at.", FindingSeverity.Info)
            { Offender = WerApp, OffenderWord = "About" },

            // ----- Malware -----
            // Not every detection is an active infection, but a recent one is the first
            // thing to check when a computer behaves badly.

            new TriageRule("defender.found", DefenderLog, Defender, [1116],
                "Microsoft Defender found a threat",
                "Microsoft Defender found something harmful or unwanted.",
                "Open Windows Security, Protection history, to see what was done. Microsoft Defender Scan in Brightfix can run a full scan.",
                FindingSeverity.Problem)
            { Offender = e => e.Get("Threat Name"), OffenderWord = "Threat" },

            new TriageRule("defender.handled", DefenderLog, Defender, [1117],
                "Microsoft Defender dealt with a threat",
                "Microsoft Defender quarantined or removed something.",
                "Nothing to do unless you know it was a program you trust.", FindingSeverity.Info)
            { Offender = e => e.Get("Threat Name"), OffenderWord = "Threat" },

            new TriageRule("defender.failed", DefenderLog, Defender, [1118, 1119],
                "Microsoft Defender could not remove a threat",
                "Microsoft Defender tried to deal with something harmful and could not finish.",
                "Run a Microsoft Defender Offline scan from Microsoft Defender Scan in Brightfix, or from Windows Security.",
                FindingSeverity.Problem)
            { Offender = e => e.Get("Threat Name"), OffenderWord = "Threat" },

            // ----- Memory -----

            new TriageRule("memory.test", SystemLog, ["Microsoft-Windows-MemoryDiagnostics-Results"], [1101, 1102, 1201, 1202],
                "Memory test results",
                "Windows Memory Diagnostic ran. Errors here mean the memory is faulty.",
                "If it found errors, the memory needs replacing. Test one stick at a time to find which.",
                FindingSeverity.Problem),

            // ----- The restart itself -----
            // Event 41 in the Kernel-Power log is Windows noticing that it started again
            // without a planned shut down: a crash, a freeze, or the power went. Counting
            // these is what turns one blue screen somebody noticed into "this happens every
            // few days".

            new TriageRule("power.unexpected", SystemLog, ["Microsoft-Windows-Kernel-Power"], [41],
                "The computer restarted without shutting down",
                "Windows started again without a clean shut down: a crash, a freeze, or the power was cut.",
                "Crash and Blue Screen Check explains each one.", FindingSeverity.Warning)
            { Offender = StopCodeOf, OffenderWord = "Stop code" },

            // ----- Things that log themselves but are not the problem -----
            // Almost every Windows machine has these, and counting them makes the computer
            // look broken when it is not. They are still found and shown, with the right
            // wording, so that a person can see they were looked at.

            new TriageRule("pnp.driver", SystemLog, ["Microsoft-Windows-Kernel-PnP"], [219],
                "A driver did not load",
                "Windows could not load a driver while starting. Usually harmless if every device works.",
                "If a device is not working, check it in Memory and Devices or Device Manager.", FindingSeverity.Warning)
            { Offender = e => e.Get("DriverName"), OffenderWord = "Driver" },

            new TriageRule("dns.timeout", SystemLog, ["Microsoft-Windows-DNS-Client"], [1014],
                "Website name lookups timed out",
                "Windows could not reach the server that turns website names into addresses in time. Common and usually harmless.",
                "Only a concern if websites fail to load. Network Reset can help then.",
                FindingSeverity.Info)
            { CountOnly = true },

            new TriageRule("dcom.permission", SystemLog, ["Microsoft-Windows-DistributedCOM"], [10016],
                "Background permission messages",
                "Windows logs these all the time on healthy computers. Microsoft says they are expected and can be ignored.",
                "Nothing to do.", FindingSeverity.Info)
            { Noise = true, CountOnly = true },
        ];
    }

    // One event from the event log, with its data already read out. The reading is kept
    // apart from the deciding, so the rules can be tested against recorded events on a
    // machine that has none.
    public sealed class LoggedEvent
    {
        public required string Provider { get; init; }

        public required int EventId { get; init; }

        public byte? Level { get; init; }

        public DateTime TimeUtc { get; init; }

        // Where it was read from, where there is more than one.
        public string? Channel { get; init; }

        // Named fields ("Device=\Device\Harddisk4") and positional ones ("#0=E:"), whichever
        // the event declares.
        public IReadOnlyDictionary<string, string> Named { get; init; } = NoNames;

        public IReadOnlyList<string> Positional { get; init; } = [];

        public byte[]? Binary { get; init; }

        /// <summary>
        /// Shared empty default with case-insensitive lookup, so events built without names still
        /// answer Get.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> NoNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // A value by name, the way most channels publish their data.
        public string? Get(string name) => Named.TryGetValue(name, out var v) && v.Length > 0 ? v : null;

        // A value by position, for events that declare none.
        public string? At(int index) => index >= 0 && index < Positional.Count && Positional[index].Length > 0 ? Positional[index] : null;

        // Information and Verbose. Counting these as a problem is what makes a computer
        // look broken when it is not.
        public bool IsInformational => Level is 4 or 5;

        // What an event carried, for a one line report: the named values, else the
        // positional ones, then the binary dump cut to what fits.
        public string DataLine(int max = 300)
        {
            var pairs = Named.Count > 0
                ? Named.Select(kv => kv.Key + "=" + kv.Value)
                : Positional.Select((v, i) => $"#{i}={v}");
            // Empty pairs are skipped so the line has no stray separators.
            var text = string.Join("; ", pairs.Where(p => p.Length > 0));
            if (Binary is { Length: > 0 } b)
            {
                // Only the first 32 bytes are shown, as 64 hex characters, before the whole line
                // is cut to max.
                text += (text.Length > 0 ? "; " : "") + "Binary=" + Convert.ToHexString(b.AsSpan(0, Math.Min(b.Length, 32)));
            }

            // Math.Max keeps a max below 3 from making a negative range, though the result can
            // then run past max by the three dots.
            return text.Length <= max ? text : text[..Math.Max(0, max - 3)] + "...";
        }
    }
}
