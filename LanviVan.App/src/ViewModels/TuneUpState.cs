namespace LanviVan.App.ViewModels;

/// <summary>
/// Planning comes before Running, so a plan can exist before anything is changed.
/// </summary>
public enum TuneUpState
{
    Idle,
    Planning,

    /// <summary>Working out what to do and asking about it; nothing has changed yet.</summary>
    Asking,
    Running,
    Done
}
