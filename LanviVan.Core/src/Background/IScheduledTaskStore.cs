namespace LanviVan.Core.Background;

/// <summary>Task Scheduler as <see cref="BackgroundTaskManager" /> uses it (implemented by <see cref="TaskSchedulerStore" />).</summary>
public interface IScheduledTaskStore
{
    /// <summary>The task's XML, or null when the folder or the task is not there.</summary>
    string? ReadXml(string folderPath, string name);

    /// <summary>Creates or updates the task, creating its folder when needed.</summary>
    void Register(string folderPath, string name, string xml);

    /// <summary>Deletes the task; a task that is already gone is not an error.</summary>
    bool Delete(string folderPath, string name);
}
