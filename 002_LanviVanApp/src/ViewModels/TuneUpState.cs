namespace LanviVan.App.ViewModels;

/// <summary>
/// Planning comes before Running, so a plan can exist before anything is changed.
/// </summary>
public enum TuneUpState
{
    Idle,
    Planning,

    /// <summary>The plan is made and the question about it is on screen; nothing has changed yet.</summary>
    Asking,
    Running,
    Done
}
