namespace LanviVan.Core.Background;

/// <summary>Runs Keep my apps up to date once, after Autopilot (implemented by <see cref="AppAutoUpdater" />).</summary>
public interface IAppAutoUpdater
{
    /// <summary>Updates the agreed apps that have an update, when the licence, consent and power allow.</summary>
    Task<AppAutoUpdateResult> RunAsync(AppAutoUpdateInputs inputs, CancellationToken cancellationToken);
}
