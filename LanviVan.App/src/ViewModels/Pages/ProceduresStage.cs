namespace LanviVan.App.ViewModels.Pages;

public enum ProceduresStage
{
    /// <summary>
    /// List and Edit come before the checking stages. Running and Done come after consent.
    /// </summary>
    List,
    Edit,

    /// <summary>
    /// The steps are being checked before anything runs. Kept apart from
    /// <see cref="Preview"/> so a check in progress does not show as finished.
    /// </summary>
    Checking,
    Preview,
    Consent,
    Running,
    Done
}
