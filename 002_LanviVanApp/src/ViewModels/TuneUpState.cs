namespace LanviVan.App.ViewModels;

/// <summary>
/// Planning comes before Running, so a plan can exist before anything is changed.
/// </summary>
public enum TuneUpState
{
    Idle,
    Planning,
    Running,
    Done
}
