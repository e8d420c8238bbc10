using System;
using LanviVan.App.Services;
using LanviVan.Core.Platform;
using LanviVan.Core.Support;

namespace LanviVan.App.ViewModels;

/// <summary>
/// The display preferences the Settings page reads and writes: theme, text size, and the small switches.
///
/// Every setting below mirrors a field on <see cref="UiSettings"/> and writes through to
/// <see cref="UiSettingsStore"/> the moment it changes, so switching theme or text size applies and saves
/// immediately: no Apply button. The theme and the text scale also re-apply to the running window, so a
/// change here is visible the instant it is made.
/// </summary>
public sealed class Preferences : ObservableObject
{
    private readonly UiSettings _settings;
    private readonly UiSettingsStore _store;
    private readonly ThemeService _themes;
    private readonly TextScaleService? _textScale;

    public Preferences(UiSettings settings, UiSettingsStore store, ThemeService themes,
        TextScaleService? textScale = null)
    {
        _settings = settings;
        _store = store;
        _themes = themes;
        _textScale = textScale;
    }

    public TextSize TextSize
    {
        get => _settings.TextSize;
        set
        {
            // An unchanged value returns early, so rebinding the same value neither rewrites the
            // settings file nor re-applies the scale.
            if (_settings.TextSize == value)
            {
                return;
            }

            _settings.TextSize = value;
            // The scale service is optional; without one the size is still saved and takes effect
            // wherever it is next read.
            _textScale?.Apply(value);
            // The size is applied to the window before it is saved, so a failed save still leaves
            // the new size on screen.
            _store.Save(_settings);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Re-apply the text size to the running window, after something outside these setters may have
    /// changed it.
    /// </summary>
    public void RefreshTextSize() => _textScale?.Refresh();

    /// <summary>
    /// The whole settings record, for the Settings page's read-only status lines.
    /// </summary>
    public UiSettings Settings => _settings;

    public ThemeMode Theme
    {
        get => _settings.Theme;
        set
        {
            if (_settings.Theme == value)
            {
                return;
            }

            _settings.Theme = value;
            // The theme is applied before it is saved, so the window changes even if the save then
            // fails.
            _themes.Apply(value);
            _store.Save(_settings);
            OnPropertyChanged();
        }
    }

    public bool ShowTechnicalDetails
    {
        get => _settings.ShowTechnicalDetails;
        set
        {
            if (_settings.ShowTechnicalDetails == value)
            {
                return;
            }

            _settings.ShowTechnicalDetails = value;
            _store.Save(_settings);
            OnPropertyChanged();
        }
    }

    public bool TechnicianMode
    {
        get => _settings.TechnicianMode;
        set
        {
            if (_settings.TechnicianMode == value)
            {
                return;
            }

            _settings.TechnicianMode = value;
            _store.Save(_settings);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// When the last full system check ran, or null if it never has.
    /// </summary>
    public DateTimeOffset? LastFullCheck
    {
        get => _settings.LastFullCheck;
        set
        {
            // Nullable comparison: null to null counts as unchanged, and any timestamp differs
            // from null.
            if (_settings.LastFullCheck == value)
            {
                return;
            }

            _settings.LastFullCheck = value;
            _store.Save(_settings);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Whether the "Plus" hint has been switched off, so it stops being offered.
    /// </summary>
    public bool PlusHintDismissed
    {
        get => _settings.PlusHintDismissed;
        set
        {
            if (_settings.PlusHintDismissed == value)
            {
                return;
            }

            _settings.PlusHintDismissed = value;
            _store.Save(_settings);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Whether this copy should greet its user now, decided from the version last recorded in
    /// <see cref="UiSettings.WelcomeSeen"/>. Read by <see cref="Welcome.ShowIfDueAsync"/>.
    /// </summary>
    public bool WelcomeIsDue => HelpContent.WelcomeIsDue(_settings.WelcomeSeen);

    /// <summary>
    /// Remember that this version has greeted its user. Nothing is written when that version is already
    /// recorded.
    /// </summary>
    public void MarkWelcomeSeen(string version)
    {
        // Plain ordinal string comparison, so "1.2.0" and "1.2" count as different versions and a
        // change between them is saved.
        if (_settings.WelcomeSeen == version)
        {
            return;
        }

        _settings.WelcomeSeen = version;
        _store.Save(_settings);
    }

    /// <summary>
    /// Writes every field as it stands, for changes made to the Settings record directly rather
    /// than through these setters.
    /// </summary>
    public void Save() => _store.Save(_settings);
}
