namespace LanviVan.Core.Background;

/// <summary>Carries out one Autopilot run (implemented by <see cref="AutopilotExecutor" />).</summary>
public interface IAutopilotExecutor
{
    /// <summary>Plans, narrows and runs the safe tidy-up, and says what it did.</summary>
    Task<AutopilotRunResult> RunAsync(CancellationToken cancellationToken);
}
