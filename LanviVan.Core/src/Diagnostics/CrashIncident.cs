/*
 * Combines the events logged around one unexpected shutdown into a single incident and works out
 * when it happened, which stop code applies, and the user and technician text. Events come in
 * through Add. Every derived property is recomputed from the list on each read, and StopCode,
 * IsBlueScreen, Parameters and Area all rest on the same priority among event sources. At least
 * one event must be added before the times or TechnicianDetail are read, because LoggedUtc takes
 * the minimum over the list.
 */
namespace LanviVan.Core.Diagnostics;

/// <summary>
/// Everything the machine logged around one time it went down unexpectedly.
/// </summary>
public sealed class CrashIncident
{
    /// <summary>
    /// Kept in insertion order. CodeSource, WhenUtc, DumpPath and the detail lines all take the
    /// first matching event in that order.
    /// </summary>
    private readonly List<CrashEvent> _events = new();

    public IReadOnlyList<CrashEvent> Events => _events;

    internal void Add(CrashEvent e) => _events.Add(e);
    internal bool Has(CrashSource source) => _events.Any(e => e.Source == source);

    /// <summary>
    /// Min throws on an empty list, so WhenUtc and TechnicianDetail also fail until an event has
    /// been added.
    /// </summary>
    public DateTime LoggedUtc => _events.Min(e => e.LoggedUtc);
    /// <summary>
    /// An event counts only if its own time differs from when it was logged. For example, a
    /// dirty-shutdown event logged at 09:02 that reports 08:40 gives 08:40. One with both times at
    /// 09:02 is skipped in favour of a crash-file event or, failing that, the earliest logged time.
    /// </summary>
    public DateTime WhenUtc =>
        _events.FirstOrDefault(e => e.Source == CrashSource.DirtyShutdown6008 && e.WhenUtc != e.LoggedUtc)?.WhenUtc
        ?? _events.FirstOrDefault(e => e.Source == CrashSource.Dump && e.WhenUtc != e.LoggedUtc)?.WhenUtc
        ?? LoggedUtc;

    /// <summary>The event that actually recorded the code. 1001 first, then a crash file.</summary>
    private CrashEvent? CodeSource =>
        _events.FirstOrDefault(e => e.Source == CrashSource.BugCheck1001 && e.StopCode is not null and not 0)
        ?? _events.FirstOrDefault(e => e.Source == CrashSource.Dump && e.StopCode is not null and not 0)
        ?? _events.FirstOrDefault(e => e.Source == CrashSource.KernelPower41 && e.StopCode is not null and not 0);

    /// <summary>
    /// The code that describes what went wrong. When no event recorded a code but a fatal
    /// hardware error was logged, the code is 0x124.
    /// </summary>
    public uint? StopCode =>
        CodeSource?.StopCode
        ?? (HardwareError ? (uint?)0x124 : null)
        ?? (Has(CrashSource.KernelPower41) && _events.Any(e => e.StopCode is null or 0) ? (uint?)0 : null);
    /// <summary>
    /// Taken from the same event as the code, so the list stays empty when the code comes from a
    /// hardware error or is 0.
    /// </summary>
    public IReadOnlyList<ulong> Parameters => CodeSource?.Parameters ?? Array.Empty<ulong>();
    /// <summary>
    /// True only when some event carries a non-zero code. A 0 produced by the last StopCode
    /// fallback does not count.
    /// </summary>
    public bool IsBlueScreen => CodeSource is not null;
    public bool HardwareError => Has(CrashSource.WheaFatal);
    public bool PowerButton => _events.Any(e => e.PowerButton);
    public bool DuringSleep => _events.Any(e => e.DuringSleep);

    /// <summary>
    /// The first non-empty path in event order. Later events with paths are ignored.
    /// </summary>
    public string? DumpPath => _events.Select(e => e.DumpPath).FirstOrDefault(p => !string.IsNullOrEmpty(p));

    /// <summary>volmgr 161: Windows could not write the crash file.</summary>
    public bool DumpFailed { get; internal set; }

    /// <summary>A Windows update that installed shortly before the crash.</summary>
    public InstalledUpdate? AfterUpdate { get; internal set; }

    public CrashArea Area
    {
        get
        {
            // IsBlueScreen means CodeSource found a non-null, non-zero code, which is what makes
            // the ! on StopCode safe to apply. Codes missing from the lookup fall back to System.
            if (!IsBlueScreen) return HardwareError ? CrashArea.Hardware : CrashArea.Power;
            return StopCodes.Lookup(StopCode!.Value)?.Area ?? CrashArea.System;
        }
    }

    public string Headline
    {
        get
        {
            if (IsBlueScreen)
            {
                var info = StopCodes.Lookup(StopCode!.Value);
                return info is not null ? $"Blue screen: {info.Name}" : $"Blue screen, stop code {StopCodes.Hex(StopCode.Value)}";
            }
            if (HardwareError) return "A hardware error stopped the computer";
            // The checks run in priority order. Without a KernelPower41 event, the power-button
            // and sleep flags are never consulted here.
            if (!Has(CrashSource.KernelPower41)) return "Not shut down properly";
            if (PowerButton) return "Switched off with the power button";
            if (DuringSleep) return "Stopped while going to sleep or waking";
            return "Stopped without saving why";
        }
    }

    public string Explanation
    {
        get
        {
            string text;

            if (IsBlueScreen)
            {
                var info = StopCodes.Lookup(StopCode!.Value);
                text = info is not null
                    ? info.Plain
                    : "Windows stopped to protect itself. This code is not in Alberio's list, but Microsoft's stop code reference explains it.";
            }
            else if (HardwareError)
            {
                text = "The processor, memory or another part reported an error it could not correct, and Windows had to stop.";
            }
            else if (!Has(CrashSource.KernelPower41))
            {
                text = "Windows noticed the last shut down did not finish properly. A power cut or holding the power button does this.";
            }
            else
            {
                text = "Windows did not record a blue screen. That usually means the power was cut, the computer froze and was switched off, or it stopped while going to sleep or waking.";

                // When both flags are set, the power-button sentence wins and the sleep sentence
                // is dropped.
                if (PowerButton)
                    text += " The power button was held down to switch it off, so it had probably stopped responding first.";
                else if (DuringSleep)
                    text += " It was going to sleep or waking up when it stopped.";
            }

            // Appended whichever branch ran above. A null Kb drops the parenthesised identifier
            // entirely.
            if (AfterUpdate is { } update)
                text += $" This started within a week of a Windows update{(update.Kb is null ? "" : $" ({update.Kb})")}.";

            return text;
        }
    }

    /// <summary>Technician detail.</summary>
    public string TechnicianDetail
    {
        get
        {
            var lines = new List<string>();

            // A code of 0 from the StopCode fallback is still printed, because only null is
            // skipped.
            if (StopCode is { } code)
                lines.Add($"Stop code: {StopCodes.Hex(code)}" + (StopCodes.Lookup(code) is { } info ? $" {info.Name}" : ""));

            // Each parameter is printed as uppercase hex using the invariant culture, so 255
            // becomes 0xFF.
            if (Parameters.Count > 0)
                lines.Add("Parameters: " + string.Join(", ", Parameters.Select(p => "0x" + p.ToString("X", System.Globalization.CultureInfo.InvariantCulture))));

            lines.Add($"Went down (UTC): {WhenUtc:yyyy-MM-dd HH:mm:ss}; logged (UTC): {LoggedUtc:yyyy-MM-dd HH:mm:ss}");

            // Adds each event's own detail in insertion order, skipping empty ones.
            lines.AddRange(_events.Select(e => e.Detail).Where(d => d.Length > 0));

            if (DumpPath is not null) lines.Add("Crash file: " + DumpPath);
            if (DumpFailed) lines.Add("volmgr 161 near this time: the crash file could not be written.");
            if (AfterUpdate is { } update) lines.Add($"Followed update: {update.Title} installed {update.WhenUtc:yyyy-MM-dd HH:mm} UTC");

            return string.Join(Environment.NewLine, lines);
        }
    }
}

/// <summary>
/// The install time, title and optional KB identifier of an update, as shown by Explanation and
/// TechnicianDetail.
/// </summary>
public sealed record InstalledUpdate(DateTime WhenUtc, string Title, string? Kb);
