using System.Text.Json.Serialization;

namespace LanviVan.Core.Background;

/// <summary>
/// What the person switched on in the program's Plus, and when. Saved as <c>plus.json</c> by
/// <see cref="PlusSettingsStore" />; read by the Plus page, the task manager and every background run.
/// </summary>
public sealed record PlusSettings
{
    /// <summary>The alert kind Startup Time History raises; it has its own switch rather than a Watchdog tick.</summary>
    public const string StartupSlowerAlert = "startup-slower";

    /// <summary>Whether the weekly safe tidy-up runs by itself.</summary>
    public bool AutopilotOn { get; init; }

    /// <summary>When Autopilot was last switched on, so a run is not owed for a slot before that.</summary>
    public DateTimeOffset? AutopilotOnSince { get; init; }

    /// <summary>The day of the week Autopilot runs.</summary>
    public DayOfWeek AutopilotDay { get; init; } = DayOfWeek.Sunday;

    /// <summary>The hour Autopilot runs, 0 to 23. Midday, when a PC is most likely on, until changed.</summary>
    public int AutopilotHour { get; init; } = 12;

    /// <summary>The minute past the hour Autopilot runs.</summary>
    public int AutopilotMinute { get; init; }

    /// <summary>
    /// The time of day Autopilot runs. A hand-edited file with an hour or minute out of range is
    /// pulled back into range rather than refused.
    /// </summary>
    [JsonIgnore]
    public TimeOnly AutopilotTime => new(Math.Clamp(AutopilotHour, 0, 23), Math.Clamp(AutopilotMinute, 0, 59));

    /// <summary>Whether Watchdog checks for changes worth a look.</summary>
    public bool WatchdogOn { get; init; }

    /// <summary>Whether every startup is recorded.</summary>
    public bool StartupHistoryOn { get; init; }

    /// <summary>When Startup Time History was last switched on.</summary>
    public DateTimeOffset? StartupHistoryOnSince { get; init; }

    /// <summary>Whether Startup Time History says when startup gets clearly slower. On until switched off.</summary>
    public bool StartupSlowerAlertOn { get; init; } = true;

    /// <summary>Whether Keep my apps up to date is on.</summary>
    public bool AppUpdatesOn { get; init; }

    /// <summary>The winget ids ticked on the Plus page.</summary>
    public IReadOnlyList<string>? AppUpdateIds { get; init; }

    /// <summary>When the person agreed to app updates; cleared when the switch goes off.</summary>
    public DateTimeOffset? AppUpdatesConsentAt { get; init; }

    /// <summary>Exactly the ids the person agreed to at <see cref="AppUpdatesConsentAt" />.</summary>
    public IReadOnlyList<string>? AppUpdatesConsentIds { get; init; }

    /// <summary>
    /// The Watchdog alert kinds switched off. Stored as the ones that are off, so a kind added in
    /// a later version starts on.
    /// </summary>
    public IReadOnlyList<string> AlertsOff { get; init; } = Array.Empty<string>();

    /// <summary>Whether any scheduled job is switched on.</summary>
    [JsonIgnore]
    public bool AnyOn => AutopilotOn || WatchdogOn || StartupHistoryOn;

    /// <summary>Whether alerts of this kind are wanted. Case does not matter.</summary>
    public bool IsAlertOn(string alertKindId)
    {
        if (string.Equals(alertKindId, StartupSlowerAlert, StringComparison.OrdinalIgnoreCase))
        {
            return StartupSlowerAlertOn;
        }

        return !(AlertsOff ?? Array.Empty<string>()).Contains(alertKindId, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A copy with one alert kind switched on or off.</summary>
    public PlusSettings WithAlert(string alertKindId, bool on)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(alertKindId);
        if (string.Equals(alertKindId, StartupSlowerAlert, StringComparison.OrdinalIgnoreCase))
        {
            return this with { StartupSlowerAlertOn = on };
        }

        var others = (AlertsOff ?? Array.Empty<string>())
            .Where(k => !string.Equals(k, alertKindId, StringComparison.OrdinalIgnoreCase));
        return this with { AlertsOff = on ? others.ToList() : others.Append(alertKindId).ToList() };
    }
}
