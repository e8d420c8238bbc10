using LanviVan.Core.History;

namespace LanviVan.Core.Jobs;

/// <summary>
/// Turns what the tool actually did into a <see cref="JobRun"/>.
/// </summary>
public static class JobRuns
{
    /// <param name="entry">The history entry the run was recorded under.</param>
    /// <param name="lines">The plain lines the report needs. May be empty.</param>
    public static JobRun From(HistoryEntry entry, IReadOnlyList<string> lines) =>
        new()
        {
            HistoryId = entry.Id,
            When = entry.When,
            Kind = entry.Kind switch
            {
                HistoryKind.Undo => JobRunKind.Undo,
                HistoryKind.TuneUp => JobRunKind.TuneUp,
                HistoryKind.Procedure => JobRunKind.Procedure,
                _ => JobRunKind.Run,
            },
            ModuleId = entry.ModuleId,
            Title = entry.Title,
            Summary = entry.Summary,
            Succeeded = entry.Succeeded,
            BytesReclaimed = entry.BytesReclaimed,
            Lines = lines.ToList(),
            UndoesHistoryId = entry.UndoesId,
        };

    /// <summary>
    /// Records a tick against a module the first time it is run and leaves an existing tick
    /// untouched. Returns false when the module was already there, so the first time is kept
    /// and a repeat is harmless.
    /// </summary>
    public static bool AddCheck(JobRecord job, string moduleId, string name, DateTimeOffset when)
    {
        // The module match ignores case, so the same module id written with different capitals
        // does not add a second tick.
        if (job.Checks.Any(c => string.Equals(c.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        job.Checks.Add(new JobCheck { ModuleId = moduleId, Name = name, When = when });
        return true;
    }
}
