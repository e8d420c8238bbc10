using LanviVan.App.Services;
using LanviVan.App.ViewModels.Jobs;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Space;
using LanviVan.Core.Updating;

namespace LanviVan.App.ViewModels.Pages;

/// <summary>One way to set the theme.</summary>
public sealed record ThemeChoice(ThemeMode Mode, string Label);

/// <summary>How much to grow all of the wording.</summary>
public sealed record TextSizeChoice(TextSize Size, string Label);

/// <summary>
/// Settings: color mode, text size, where files are kept, and the log.
/// </summary>
public sealed class SettingsPageViewModel : PageViewModel
{
    /// <summary>
    /// The id the navigation uses to find this page.
    /// </summary>
    public override string NavId => "settings";

    /// <summary>What the person chose before, for the next open.</summary>
    public Preferences Preferences { get; }

    /// <summary>The update check and installs.</summary>
    public UpdatesViewModel Updates { get; }

    /// <summary>What the last run did.</summary>
    public Workbench Workbench { get; }

    /// <summary>The USB stick behind this copy of the program.</summary>
    public PortableModeViewModel Portable { get; }

    /// <summary>The shop's name and contact details.</summary>
    public ShopProfileViewModel? Shop { get; }

    /// <summary>Opens the shop details to enable it.</summary>
    public RelayCommand OpenShopDetailsCommand { get; }

    /// <summary>Brightfix Plus, or null when no sign in is configured for
    /// this copy of the program.</summary>
    public LicenseViewModel? License { get; }

    /// <summary>Whether the Brightfix Plus card has anything to show.</summary>
    public bool HasLicenseCard => License is not null;

    /// <summary>
    /// The whole Brightfix Plus card: signing in, getting a seat, and
    /// stepping down everywhere. Null when the sign in isn't configured.
    /// </summary>
    public PlusViewModel? Plus { get; }

    /// <summary>Whether the Brightfix Plus card has anything to show.</summary>
    public bool HasPlusCard => Plus is not null;

    /// <summary>
    /// Runs the base page's own work first, then brings the licence cards up to date.
    /// </summary>
    public override void OnShown()
    {
        base.OnShown();
        // Both cards are refreshed each time the page is shown, so a sign in or seat change made
        // elsewhere appears here. Either may be null and is then skipped.
        License?.Refresh();
        // The returned task is not awaited, so the page shows straight away while the Plus card
        // refreshes behind it.
        Plus?.RefreshAsync();
    }

    public SettingsPageViewModel(Preferences preferences, UpdatesViewModel updates,
        Workbench workbench, IDialogService dialogs, PortableModeViewModel portable,
        ShopProfileViewModel? shop = null, LicenseViewModel? license = null,
        PlusViewModel? plus = null, Action? openShopDetails = null)
    {
        Preferences = preferences;
        License = license;
        Plus = plus;
        Updates = updates;
        Workbench = workbench;
        Portable = portable;
        Shop = shop;

        // Picks the card that matches the saved theme. First throws when no choice carries that
        // mode, so every ThemeMode the preferences can hold needs an entry in ThemeChoices.
        _selectedTheme = ThemeChoices.First(c => c.Mode == preferences.Theme);

        OpenLogsCommand = new RelayCommand(_ => dialogs.OpenFolder(LogPaths.Logs));
        OpenBackupsCommand = new RelayCommand(_ => dialogs.OpenFolder(LogPaths.Backups));
        // The command is only enabled when a handler was passed in. Without one the shop button
        // stays greyed out instead of doing nothing.
        OpenShopDetailsCommand = new RelayCommand(
            _ => openShopDetails?.Invoke(), _ => openShopDetails != null);

        // Opens the same download site that ReleasePageText prints for reading aloud.
        OpenReleasePageCommand =
            new RelayCommand(_ => dialogs.OpenWebPage("https://toolsite.example/download/"));
    }

    /// <summary>Light, dark, or whatever Windows is using.</summary>
    public IReadOnlyList<ThemeChoice> ThemeChoices { get; } = new[]
    {
        new ThemeChoice(ThemeMode.System, "Use Windows setting"),
        new ThemeChoice(ThemeMode.Light, "Light"),
        new ThemeChoice(ThemeMode.Dark, "Dark"),
    };

    private ThemeChoice _selectedTheme;

    public ThemeChoice SelectedTheme
    {
        get => _selectedTheme;
        set
        {
            // A null from the binding is ignored, and so is picking the choice already set, so the
            // preference is written only when the selection really changes.
            if (value is null || !SetProperty(ref _selectedTheme, value)) return;
            Preferences.Theme = value.Mode;
        }
    }

    /// <summary>
    /// Larger wording for the whole program: every size in every view,
    /// rows and labels alike, not just the main ones.
    /// </summary>
    public IReadOnlyList<TextSizeChoice> TextSizeChoices { get; } = new[]
    {
        new TextSizeChoice(TextSize.System, "Use Windows setting"),
        new TextSizeChoice(TextSize.Normal, "Normal"),
        new TextSizeChoice(TextSize.Large, "Large"),
        new TextSizeChoice(TextSize.ExtraLarge, "Larger"),
    };

    private TextSizeChoice? _selectedTextSize;

    public TextSizeChoice SelectedTextSize
    {
        // Read on first use rather than set in the constructor. Like the theme, First throws when
        // the saved size has no matching choice.
        get => _selectedTextSize ??= TextSizeChoices.First(
            c => c.Size == Preferences.TextSize);
        set
        {
            // A null from the binding is ignored, as is choosing the same size again, so the saved
            // text size is written only on a real change.
            if (value is null || !SetProperty(ref _selectedTextSize, value)) return;
            Preferences.TextSize = value.Size;
        }
    }

    /// <summary>Opens the folder the log and the backups are kept in.</summary>
    public RelayCommand OpenLogsCommand { get; }

    public RelayCommand OpenBackupsCommand { get; }

    /// <summary>
    /// Takes the technician to the place where the installer for this
    /// release is.
    /// </summary>
    public RelayCommand OpenReleasePageCommand { get; }

    /// <summary>The program's name and version.</summary>
    public string VersionText =>
        $"Brightfix {UpdateService.CurrentVersion.ToString(3)} by Harbor Lane";

    /// <summary>Who publishes it.</summary>
    public string PublisherText =>
        "Published by Harbor Lane Software LLC";

    /// <summary>Whether this copy of the program came with a place to send people.</summary>
    public bool HasReleasePage => !string.IsNullOrWhiteSpace(ReleasePageText);

    /// <summary>
    /// Where the finished version of the program lives, printed where it
    /// can be read out loud.
    /// </summary>
    public string ReleasePageText =>
        "toolsite.example/download";

}
