using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanviVan.Core.Watchdog;

/// <summary>
/// One observation. Owns no state. The runtime dedupes.
/// </summary>
public sealed record WatchdogAlert
{
    /// <summary>
    /// This is the value IsEnabled compares with DisabledAlerts, so it must use the same spelling
    /// the settings app writes, though case does not matter.
    /// </summary>
    public required string Kind { get; init; }

    public required string Title { get; init; }

    public required string Detail { get; init; }

    public required WatchdogSeverity Severity { get; init; }

    /// <summary>
    /// The module id, attached by the runtime.
    /// </summary>
    public required string ModuleId { get; init; }

    /// <summary>
    /// The part of the alert that identifies what to nag about: "exe:any_desk"
    /// and not the publisher that came with it. Lowercased by the detectors.
    /// </summary>
    public required string DedupeKey { get; init; }

    /// <summary>
    /// What changed, when the alert is about a change. Absent means the alert
    /// repeats until the user deals with it.
    /// </summary>
    public string Fingerprint { get; init; } = string.Empty;

    /// <summary>
    /// What the user can do about it, in words. Empty for alerts that have no
    /// action, such as a first-run disclosure.
    /// </summary>
    public string ActionText { get; init; } = string.Empty;

    public bool IsReminder { get; init; }

    /// <summary>
    /// This is not required, so an alert built without it carries default(DateTime), not the
    /// current time.
    /// </summary>
    public DateTime DetectedUtc { get; init; }
}

/// <summary>
/// Alerts and Elapsed default to zero, so a check that was skipped or failed can be recorded with
/// only its kind, state and message.
/// </summary>
public sealed record WatchdogCheck(
    string Kind,
    WatchdogCheckState State,
    string Message,
    int Alerts = 0,
    TimeSpan Elapsed = default);

/// <summary>
/// What one run came to. Always complete: every module is in Checks, whether
/// it ran, was skipped, or failed on its own.
/// </summary>
public sealed record WatchdogResult
{
    /// <summary>
    /// Alerts and Checks are required, so a run that did nothing, such as one that found
    /// AlreadyRunning, still has to supply empty lists.
    /// </summary>
    public required IReadOnlyList<WatchdogAlert> Alerts { get; init; }

    public required IReadOnlyList<WatchdogCheck> Checks { get; init; }

    public required string Summary { get; init; }

    /// <summary>
    /// This was the first run on this machine. Nothing logon-time was in the
    /// baseline, so the alerts are about everything that was registered before
    /// the watchdog was installed.
    /// </summary>
    public bool IsFirstRun { get; init; }

    /// <summary>
    /// Kept apart from IsFirstRun: a first run may still fail to save its baseline.
    /// </summary>
    public bool BaselineSaved { get; init; }

    /// <summary>
    /// Another invocation holds the lock. No checks ran and nothing was sent.
    /// One process sends the notice; it must never send it twice.
    /// </summary>
    public bool AlreadyRunning { get; init; }

    /// <summary>
    /// Wall time for the run. Reported so a slow machine and a quick one are
    /// distinguishable in the log.
    /// </summary>
    public TimeSpan Elapsed { get; init; }
}

/// <summary>
/// DisabledAlerts is matched against a kind ignoring case, so "Startup" and "startup" mute the same
/// alerts. Duplicates do no harm, and an empty list leaves every kind enabled.
/// </summary>
public sealed class WatchdogOptions
{
    /// <summary>
    /// Kinds to stay quiet about, even when changed. The settings app writes
    /// this, so a run can never overrule the user.
    /// </summary>
    public IReadOnlyCollection<string> DisabledAlerts { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Where the baseline lives. Null puts it in the watchdog's folder under
    /// ProgramData; the supervisor does that, and the tests do not.
    /// </summary>
    public string? BaselinePath { get; init; }

    /// <summary>
    /// The same unchanged thing, whatever it is, is not reported again within
    /// this long. A persistence item whose command is long gone, a tool that
    /// installs without a service: at once a day is enough.
    /// </summary>
    public double MinimumHoursBetweenSameAlert { get; init; } = 24;

    /// <summary>
    /// A change is repeated this many days running unless the user has
    /// dismissed it. Zero turns the grace period off.
    /// </summary>
    public double RepeatAfterDays { get; init; } = 7;

    /// <summary>
    /// A check that hands back neither a result nor an error within this is
    /// recorded as timed out. The scan goes on without it.
    /// </summary>
    public TimeSpan CheckTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether alerts of this kind are reported at all.
    /// </summary>
    public bool IsEnabled(string kind)
        => !DisabledAlerts.Any(k => string.Equals(k, kind, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The observations of one run, before anything is compared with the past.
/// </summary>
internal sealed record WatchdogSnapshot
{
    /// <summary>
    /// None of these properties is required, so a snapshot built without one holds its default. The
    /// lists are then null rather than empty.
    /// </summary>
    public StartupRead Startup { get; init; }

    public BrowserRead Browser { get; init; }

    public IReadOnlyList<Platform.RemoteAccessTool> RemoteAccess { get; init; }

    public IReadOnlyList<DriveFact> Drives { get; init; }

    public SpaceFact Space { get; init; }

    public CrashRead Crashes { get; init; }
}

/// <summary>
/// An alert before the runtime has decided whether anyone still needs to see it.
/// </summary>
internal sealed record AlertCandidate(WatchdogAlert Alert, bool Repeats);
