namespace LanviVan.Core.Platform;

/// <summary>
/// Whether Windows is waiting for a restart to finish servicing or updating, read from the two
/// places Windows records it.
/// </summary>
/// <param name="ServicingRestartPending">Component Based Servicing's RebootPending key exists.</param>
/// <param name="UpdateRestartRequired">Windows Update's RebootRequired key exists.</param>
public sealed record RestartState(bool ServicingRestartPending, bool UpdateRestartRequired)
{
    /// <summary>No restart waiting.</summary>
    public static RestartState None { get; } = new(false, false);

    /// <summary>Either flag is enough on its own.</summary>
    public bool RestartPending => ServicingRestartPending || UpdateRestartRequired;
}
