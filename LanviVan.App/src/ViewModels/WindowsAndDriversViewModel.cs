/*
 * Reads the Windows and drivers details once, on a background thread, and turns them into the
 * page's text through WindowsAndDriversWording. Until LoadAsync completes, most lines show loading
 * text or nothing, and the maker app list is empty. When the read finishes, or fails and is
 * replaced by a fallback record, every dependent property is announced at once. The fixed buttons
 * open Windows Update settings pages through the dialog service. Each MakerAppViewModel opens one
 * maker app.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanviVan.App.Services;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;

namespace LanviVan.App.ViewModels;

/// <summary>
/// What the Windows and drivers page says: how current Windows is, whether a restart is waiting, and which
/// apps to open for drivers.
///
/// It only reads: its buttons open the Windows Update settings pages and the maker's own apps, which do the
/// updating.
/// </summary>
public sealed class WindowsAndDriversViewModel : ObservableObject
{
    private readonly ActionLogger? _logger;
    private readonly IDialogService _dialogs;

    public IReadOnlyList<MakerAppViewModel> MakerApps { get; private set; } = Array.Empty<MakerAppViewModel>();

    /// <summary>
    /// Null until LoadAsync finishes. Every computed line checks it, so null means "not read yet"
    /// rather than "nothing found".
    /// </summary>
    private WindowsAndDriversInfo? _info;
    /// <summary>
    /// Stops a second LoadAsync from starting while the first is still waiting on the probe.
    /// </summary>
    private bool _loading;
    private bool _isAdvancedOpen;

    public WindowsAndDriversViewModel(IDialogService dialogs, ActionLogger? logger,
        Action? openDriverTool = null)
    {
        _dialogs = dialogs;
        _logger = logger;
        // The command is disabled when no driver tool action was passed in. HasDriverTool mirrors
        // that, so the page can also hide the line and the button.
        OpenDriverToolCommand = new RelayCommand(
            _ => openDriverTool?.Invoke(),
            _ => openDriverTool is not null);
        HasDriverTool = openDriverTool is not null;
        CheckWindowsUpdateCommand = new RelayCommand(_ => _dialogs.OpenSettingsPage("ms-settings:windowsupdate-action"));
        OptionalDriversCommand = new RelayCommand(_ => _dialogs.OpenSettingsPage("ms-settings:windowsupdate-optionalupdates"));
    }

    public string Title => "Windows and drivers";

    public string CheckButton => "Check for Windows updates";

    public string DriversLine =>
        "Windows Update also offers driver updates for this PC. Optional ones wait for you to choose them.";

    public string DriversButton => "See optional driver updates";

    public string BrowsersLine =>
        "Browsers update themselves. If one is out of date it shows in the list above and you can update it here.";

    public string NoDriverTools =>
        "Driver and firmware updates come only from Windows Update or the PC maker's own app, and never install by themselves.";

    /// <summary>
    /// Shown only when this copy of Brightfix can offer its own driver stage.
    /// </summary>
    public string DriverToolLine =>
        "Brightfix can look in Windows Update for drivers and firmware made for this PC, and install only the ones you tick.";

    public string DriverToolButton => "Driver and firmware updates";

    public bool HasDriverTool { get; }

    public RelayCommand OpenDriverToolCommand { get; }

    public bool IsLoaded => _info is not null;

    public string WindowsLine =>
        _info is null ? "Reading when Windows last updated..." : WindowsAndDriversWording.WindowsLine(_info.Updates);

    public string RestartLine =>
        _info is null ? string.Empty : WindowsAndDriversWording.RestartLine(_info.RestartPending);

    public bool HasRestartLine => !string.IsNullOrEmpty(RestartLine);

    /// <summary>
    /// Compares to true because _info?.RestartPending is null before loading, and that case must
    /// give "Good".
    /// </summary>
    public string RestartTone => _info?.RestartPending == true ? "Warning" : "Good";

    public string PcLine => _info is null ? string.Empty : WindowsAndDriversWording.PcLine(_info);

    /// <summary>
    /// Unlike the other lines, this one is computed before loading too, passing a null maker to the
    /// wording.
    /// </summary>
    public string FirmwareLine => WindowsAndDriversWording.FirmwareLine(_info?.Maker);

    public string Details => _info is null ? string.Empty : WindowsAndDriversWording.Details(_info);

    public bool HasMakerApps => MakerApps.Count > 0;

    public RelayCommand CheckWindowsUpdateCommand { get; }

    public RelayCommand OptionalDriversCommand { get; }

    public bool IsAdvancedOpen
    {
        get => _isAdvancedOpen;
        set => SetProperty(ref _isAdvancedOpen, value);
    }

    public async Task LoadAsync()
    {
        // Once _info is set, including the fallback after a failure, later calls return at once,
        // so the probe runs at most once per view model.
        if (_loading || _info is not null)
        {
            return;
        }

        _loading = true;
        try
        {
            // The probe runs on a thread-pool thread. ConfigureAwait(true) resumes on the caller's
            // context, so MakerApps and the notifications below are raised there.
            _info = await Task.Run(() => WindowsAndDriversProbe.Read(_logger)).ConfigureAwait(true);
            MakerApps = _info.MakerApps.Select(a => new MakerAppViewModel(a, _dialogs)).ToList();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Log whatever the probe missed, then show an honest "could not read" rather than a page that
            // looks finished but is wrong.
            _logger?.Warning("Could not read the Windows and drivers details.", "windows-and-drivers", error.Message);
            // A record with "unavailable" update times and no maker apps. IsLoaded turns true, and
            // the page shows that the details could not be read instead of staying on its loading
            // text.
            _info = new WindowsAndDriversInfo(new UpdateTimes(null, null, "unavailable"), null, null, null, null,
                null, Array.Empty<MakerApp>());
        }
        finally
        {
            _loading = false;
        }

        // MakerApps has a private setter that raises nothing, and the other lines are computed
        // from _info, so each name must be raised here after _info changes.
        foreach (var name in new[]
        {
            nameof(IsLoaded), nameof(WindowsLine), nameof(RestartLine), nameof(HasRestartLine),
            nameof(RestartTone), nameof(PcLine), nameof(FirmwareLine), nameof(Details),
            nameof(MakerApps), nameof(HasMakerApps),
        })
        {
            OnPropertyChanged(name);
        }
    }
}

/// <summary>
/// One maker app on the page, and the command that opens it.
/// </summary>
public sealed class MakerAppViewModel
{
    public MakerAppViewModel(MakerApp app, IDialogService dialogs)
    {
        App = app;
        // Each row's command captures its own app, so the view needs no command parameter.
        OpenCommand = new RelayCommand(_ => dialogs.OpenMakerApp(app));
    }

    public MakerApp App { get; }

    public string Text => WindowsAndDriversWording.OpenText(App);

    public RelayCommand OpenCommand { get; }
}
