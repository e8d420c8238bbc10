using LanviVan.Core.Platform;

namespace LanviVan.App.Services;

/// <summary>
/// How the window looks and what it remembers between sessions. Written as JSON by
/// <see cref="UiSettingsStore"/>; <see cref="ViewModels.Preferences"/> is the only writer.
/// </summary>
public sealed class UiSettings
{
    /// <summary>Light, dark, or whatever Windows uses.</summary>
    public ThemeMode Theme { get; set; } = ThemeMode.System;

    /// <summary>The chosen text size.</summary>
    public TextSize TextSize { get; set; }

    /// <summary>Whether pages show the technical lines under each result.</summary>
    public bool ShowTechnicalDetails { get; set; }

    /// <summary>Whether the technician pages and tools are shown.</summary>
    public bool TechnicianMode { get; set; }

    /// <summary>When a full check last ran, or null when never.</summary>
    public DateTimeOffset? LastFullCheck { get; set; }

    /// <summary>True once the Plus hint on the home page has been put away.</summary>
    public bool PlusHintDismissed { get; set; }

    /// <summary>The version whose welcome was last seen, or null when none was.</summary>
    public string? WelcomeSeen { get; set; }
}
