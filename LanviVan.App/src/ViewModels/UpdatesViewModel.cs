using System;
using System.Threading.Tasks;
using System.Windows;
using LanviVan.App.Services;
using LanviVan.Core.Logging;
using LanviVan.Core.Updating;

namespace LanviVan.App.ViewModels;

/// <summary>
/// The update checker's one screen: current version, the banner when something is out, and the controls that
/// say so in plain language.
///
/// Everything here is a read over <see cref="UpdateService"/> and a handful of actions on it, with no UI
/// reference of any kind.
/// </summary>
public sealed class UpdatesViewModel : ObservableObject
{
    private readonly UpdateService _updates;
    private readonly IDialogService _dialogs;
    private readonly Workbench _workbench;

    private UpdateManifest? _pending;
    private UpdateDownloadResult? _downloaded;
    private bool _isChecking;
    private string? _bannerText;
    private string _statusTitle = "Not checked yet";
    private string _statusNote = "Brightfix checks updates.example for a newer version each time it opens.";
    private string _statusTone = "Info";
    private string _shortStatus = "Not checked yet";

    public UpdatesViewModel(UpdateService updates, IDialogService dialogs, Workbench workbench)
    {
        _updates = updates;
        _dialogs = dialogs;
        _workbench = workbench;

        // The check is also gated on IsChecking, so a check started by code rather than this
        // button also disables it.
        CheckCommand = new AsyncRelayCommand(_ => CheckAsync(userAsked: true),
            _ => !_workbench.IsBusy && Enabled && !IsChecking);
        InstallCommand = new AsyncRelayCommand(_ => InstallAsync(), _ => !_workbench.IsBusy && _pending is not null);
        // Either command may change while the shared workbench's busy state changes, so both are
        // re-evaluated each time.
        _workbench.BusyChanged += (_, _) =>
        {
            CheckCommand.RaiseCanExecuteChanged();
            InstallCommand.RaiseCanExecuteChanged();
        };
    }

    public AsyncRelayCommand CheckCommand { get; }

    public AsyncRelayCommand InstallCommand { get; }

    /// <summary>
    /// A copy on a removable drive cannot replace its own files. <see cref="InstallAsync"/> then says where to
    /// get the new version instead of downloading, and the install button is labelled to match.
    /// </summary>
    public bool IsPortable => LogPaths.IsPortable;

    public string InstallButtonText => IsPortable ? "Where to get it" : "Install update";

    public string CurrentVersionText => $"Brightfix {UpdateService.CurrentVersion.ToString(3)}";

    /// <summary>
    /// Whether an update check may go to the internet at all. Bound both ways
    /// so the switch and the disabled button can never disagree.
    /// </summary>
    public bool Enabled
    {
        get => _updates.Settings.Enabled;
        set
        {
            if (_updates.Settings.Enabled == value)
            {
                return;
            }

            // Every other field is copied from the current settings so that only Enabled changes;
            // a field added to UpdateSettings has to be copied here too.
            var current = _updates.Settings;
            _updates.SaveSettings(new UpdateSettings
            {
                ManifestUrl = current.ManifestUrl,
                Enabled = value,
                ExpectedSignerSubject = current.ExpectedSignerSubject,
                CheckIntervalHours = current.CheckIntervalHours,
            });
            OnPropertyChanged();
            CheckCommand.RaiseCanExecuteChanged();
            SetStatus(value ? "Update checks are on" : "Update checks are off",
                value ? "Press Check now, or Brightfix checks the next time it opens."
                      : "Brightfix will not look for newer versions.",
                value ? "Info" : "Quiet");
        }
    }

    public bool IsChecking
    {
        get => _isChecking;
        private set
        {
            if (SetProperty(ref _isChecking, value))
            {
                CheckCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusTitle
    {
        get => _statusTitle;
        private set => SetProperty(ref _statusTitle, value);
    }

    public string StatusNote
    {
        get => _statusNote;
        private set => SetProperty(ref _statusNote, value);
    }

    public string StatusTone
    {
        get => _statusTone;
        private set => SetProperty(ref _statusTone, value);
    }

    /// <summary>
    /// The short version of the last check, for the small status line. Mirrors the title from
    /// <see cref="SetStatus"/> unless a shorter wording is given.
    /// </summary>
    public string ShortStatus
    {
        get => _shortStatus;
        private set => SetProperty(ref _shortStatus, value);
    }

    /// <summary>
    /// The banner for a newer version, or for a known problem with this one. Cleared when there is nothing
    /// to install or checks are off.
    /// </summary>
    public string? BannerText
    {
        get => _bannerText;
        private set
        {
            if (SetProperty(ref _bannerText, value))
            {
                OnPropertyChanged(nameof(HasBanner));
            }
        }
    }

    public bool HasBanner => !string.IsNullOrWhiteSpace(BannerText);

    private void SetStatus(string title, string note, string tone, string? shortStatus = null)
    {
        StatusTitle = title;
        StatusNote = note;
        StatusTone = tone;
        ShortStatus = shortStatus ?? title;
    }

    public async System.Threading.Tasks.Task CheckAsync(bool userAsked)
    {
        // CheckAsync can run without the command, for the check on opening, so it sets the busy
        // flag itself.
        IsChecking = true;
        SetStatus("Checking for updates", "This takes a moment.", "Info", "Checking");

        UpdateCheckResult result;
        try
        {
            result = await _updates.CheckAsync();
        }
        finally
        {
            // Cleared in finally so a check that throws still frees the button; the exception then
            // skips every status update below.
            IsChecking = false;
        }

        // The value here is a display string shown to the user, not sortable data, so the current culture is
        // the right choice over the invariant one.
        var stamp = "Checked " + DateTime.Now.ToString("t", System.Globalization.CultureInfo.CurrentCulture) + ".";
        switch (result.Status)
        {
            case UpdateStatus.UpdateAvailable:
                // A different manifest object drops the cached download, so an installer fetched
                // for an older offer is never launched for a newer one.
                if (!ReferenceEquals(_pending, result.Manifest))
                {
                    _downloaded = null;
                }

                _pending = result.Manifest;
                var notes = string.IsNullOrWhiteSpace(result.Manifest?.Notes) ? string.Empty : " " + result.Manifest.Notes;
                // A portable copy with a parseable version gets the "where to get it" wording;
                // without a version it falls through to the ordinary banner.
                if (IsPortable && result.AvailableVersion is { } available)
                {
                    var portableNote = UpdateWording.PortableUpdateNote(
                        UpdateService.CurrentVersion, available, UpdateSource.LatestReleasePage);
                    BannerText = $"{result.Message} {portableNote}";
                    SetStatus(result.Message, portableNote, "Accent", "Update available");
                    break;
                }

                BannerText = $"{result.Message} You are on {result.CurrentVersion?.ToString(3)}.{notes}";
                SetStatus(result.Message, $"You are on {result.CurrentVersion?.ToString(3)}.{notes}",
                    result.CurrentIsBlocked ? "Warning" : "Accent",
                    result.CurrentIsBlocked ? "Please update" : "Update available");
                break;
            case UpdateStatus.NoUpdate:
                // The current version is flagged while nothing newer exists: a warning banner
                // stays up, and nothing is offered to install.
                if (result.CurrentIsBlocked)
                {
                    _pending = null;
                    BannerText = result.Message;
                    SetStatus("This version has a known problem", result.Message, "Warning", "Fix on the way");
                    if (userAsked)
                    {
                        _dialogs.Notify(result.Message, NoticeTone.Warning);
                    }
                }
                else
                {
                    _pending = null;
                    BannerText = null;
                    var currentOnly = UpdateWording.NothingToInstall(UpdateService.CurrentVersion, result.AvailableVersion);
                    SetStatus(currentOnly.Message, stamp, "Good", currentOnly.Title);
                    if (userAsked)
                    {
                        _dialogs.Notify($"{currentOnly.Message}.", NoticeTone.Good);
                    }
                }

                break;
            case UpdateStatus.NotConfigured:
                _pending = null;
                BannerText = null;
                SetStatus("No update source is set up",
                    $"Set manifestUrl in {UpdateService.SettingsPath}.", "Quiet", "Not set up");
                if (userAsked)
                {
                    _dialogs.Notify("No update source is set up yet.", NoticeTone.Info);
                }

                break;
            case UpdateStatus.Disabled:
                _pending = null;
                BannerText = null;
                SetStatus("Update checks are off", "Brightfix will not look for newer versions.", "Quiet", "Checks off");
                break;
            default:
                // On a failed check _pending is kept, so an update found earlier can still be
                // installed.
                BannerText = null;
                SetStatus("Could not check for updates", result.Message, "Warning", "Could not check");
                if (userAsked)
                {
                    _dialogs.Notify(result.Message, NoticeTone.Warning);
                }

                break;
        }

        // Whatever branch ran may have changed _pending, which the install command's test reads.
        InstallCommand.RaiseCanExecuteChanged();
    }

    private async Task InstallAsync()
    {
        if (_pending is null)
        {
            return;
        }

        if (LogPaths.IsPortable)
        {
            // A copy on a removable drive cannot replace its own files while they are in use.
            // Say so plainly instead of downloading an installer there is nothing to do with.
            var available = System.Version.TryParse(_pending.Version, out var parsed)
                ? parsed
                : UpdateService.CurrentVersion;
            await _dialogs.ConfirmAsync(new DialogRequest
            {
                Title = $"Brightfix {available.ToString(3)} is out",
                Paragraphs =
                [
                    UpdateWording.PortableUpdateNote(
                        UpdateService.CurrentVersion, available, UpdateSource.LatestReleasePage),
                    "Copy the new files over the old ones in the Brightfix folder on the drive. Keep the BrightfixData folder: it holds every PC's records.",
                ],
                ConfirmText = "OK",
                CancelText = null,
            });
            return;
        }

        // A finished download is reused, so a cancelled confirmation followed by another click
        // does not download again.
        if (_downloaded is null)
        {
            SetStatus("Downloading the update", "It is checked against its published checksum and signature before anything runs.",
                "Info", "Downloading");
            var downloaded = await _updates.DownloadAsync(_pending);
            if (!downloaded.IsSuccess)
            {
                SetStatus("The update was not installed", downloaded.Message, "Warning", "Update failed");
                _dialogs.Notify(downloaded.Message, NoticeTone.Warning);
                return;
            }

            _downloaded = downloaded;
            SetStatus("The update is ready to install", "Checksum and signature both checked out.", "Good", "Ready to install");
        }

        // Other work can start during the download and while the confirmation is up, and an install must not
        // start on top of it, so the check is made on both sides of the dialog.
        if (_workbench.IsBusy)
        {
            _dialogs.Notify("The update is ready. Install it once the current work has finished.", NoticeTone.Info);
            return;
        }

        var confirmed = await _dialogs.ConfirmAsync(new DialogRequest
        {
            Title = "Install the update?",
            Paragraphs = ["Brightfix will close and reopen on the new version. Nothing else on this computer changes."],
            ConfirmText = "Install",
        });
        if (!confirmed)
        {
            return;
        }

        if (_workbench.IsBusy)
        {
            _dialogs.Notify("The update is ready. Install it once the current work has finished.", NoticeTone.Info);
            return;
        }

        // Shutdown only after the updater has started; if it did not start, the app stays open and
        // shows where the file is.
        if (_updates.LaunchUpdate(_downloaded))
        {
            Application.Current.Shutdown();
            return;
        }

        _dialogs.Notify("The update could not be started. The downloaded file is in " + LogPaths.Updates, NoticeTone.Warning);
    }
}
