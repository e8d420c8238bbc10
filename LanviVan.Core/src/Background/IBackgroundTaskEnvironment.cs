namespace LanviVan.Core.Background;

/// <summary>What <see cref="BackgroundTaskManager" /> needs to know about the copy that is running.</summary>
public interface IBackgroundTaskEnvironment
{
    /// <summary>Whether this copy keeps its data in a portable folder, and so never schedules anything.</summary>
    bool IsPortable { get; }

    /// <summary>Gathers the facts <see cref="BackgroundTaskRules.Decide" /> judges.</summary>
    BackgroundTaskFacts Facts();
}
