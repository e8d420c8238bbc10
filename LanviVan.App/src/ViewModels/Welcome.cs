using System;
using System.Threading.Tasks;
using LanviVan.App.Services;
using LanviVan.Core.Support;
using LanviVan.Core.Updating;

namespace LanviVan.App.ViewModels;

/// <summary>
/// The "what changed" dialog, and when it is shown.
///
/// <see cref="Request"/> is the same <see cref="DialogRequest"/> whichever door opens the dialog, so the
/// automatic greeting and the manual button show the same words. <see cref="ShowIfDueAsync"/> is the automatic
/// door: it asks <see cref="Preferences.WelcomeIsDue"/>, so a copy that has nothing to show opens no window at
/// all. <see cref="ShowAsync"/> is the manual door, which shows it regardless.
///
/// Once the dialog is confirmed, <see cref="Preferences.MarkWelcomeSeen"/> records this version.
/// </summary>
public sealed class Welcome
{
    private readonly IDialogService _dialogs;
    private readonly Preferences _preferences;
    private bool _showing;

    public Welcome(IDialogService dialogs, Preferences preferences)
    {
        _dialogs = dialogs;
        _preferences = preferences;
    }

    /// <summary>What it says. One request for both doors: see the type summary.</summary>
    public static DialogRequest Request => new()
    {
        Title = HelpContent.WelcomeTitle,
        Paragraphs = [HelpContent.WelcomeIntro, .. HelpContent.WelcomePoints, HelpContent.WelcomeFooter],
        ConfirmText = "Got it",
        CancelText = null,
    };

    /// <summary>
    /// The automatic greeting: shown only when <see cref="Preferences.WelcomeIsDue"/> says so.
    /// </summary>
    public Task ShowIfDueAsync() => _preferences.WelcomeIsDue ? ShowAsync() : Task.CompletedTask;

    /// <summary>
    /// The manual door. A second call while the dialog is still up does nothing, so no second copy of it
    /// opens. When the dialog is confirmed, this version is recorded as seen, as
    /// <c>CurrentVersion.ToString(3)</c>.
    /// </summary>
    public async Task ShowAsync()
    {
        if (_showing)
        {
            return;
        }

        // The flag is set before the await, so a second call while the dialog is open returns at
        // once.
        _showing = true;
        try
        {
            // Dismissing without confirming records nothing, so the automatic greeting comes back
            // on the next opening.
            if (await _dialogs.ConfirmAsync(Request))
            {
                _preferences.MarkWelcomeSeen(UpdateService.CurrentVersion.ToString(3));
            }
        }
        finally
        {
            _showing = false;
        }
    }
}
