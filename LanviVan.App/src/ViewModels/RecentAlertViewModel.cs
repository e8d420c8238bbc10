using System;
using LanviVan.Core.Background;

namespace LanviVan.App.ViewModels;

/// <summary>One row of the "a background check found something" list: the alert as it stands, shown with
/// "Stop reminding me", which switches this one alert off.</summary>
public sealed class RecentAlertViewModel
{
    public RecentAlertViewModel(RecentAlert alert, Action<RecentAlert> stopReminding)
    {
        Alert = alert;
        // The command captures the alert given here, so the callback always receives this row's
        // own alert.
        StopRemindingCommand = new RelayCommand(_ => stopReminding(alert));
    }

    public RecentAlert Alert { get; }

    public string Title => Alert.Title;

    /// <summary>"found it at 9:14 this morning" / "it came back at ...".</summary>
    public string WhenText => AutopilotWording.When(Alert.When);

    /// <summary>The row's accessible name.</summary>
    public string StopName => "Stop reminding me about: " + Alert.Title;

    /// <summary>
    /// Has no can-execute test, so the button stays enabled even after reminding has been stopped.
    /// </summary>
    public RelayCommand StopRemindingCommand { get; }
}
