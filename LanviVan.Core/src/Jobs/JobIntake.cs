namespace LanviVan.Core.Jobs;

/// <summary>What has to be filled in before a new job can be started.</summary>
public static class JobIntake
{
    /// <summary>
    /// Everything missing or wrong on a job about to start, in the order of the form; empty when it
    /// can start. All of them are listed, so the form can show them together.
    /// </summary>
    public static IReadOnlyList<string> Problems(JobRecord job, IEnumerable<JobRecord> existing)
    {
        ArgumentNullException.ThrowIfNull(job);
        var problems = new List<string>();

        if (JobNumbers.Problem(job.Number, existing, job.Id) is { } numberProblem)
        {
            problems.Add(numberProblem);
        }

        if (string.IsNullOrWhiteSpace(job.Customer?.Name))
        {
            problems.Add("Type the customer's name.");
        }

        // No work starts on someone's computer without their say-so; the other two ticks are
        // recorded as they stand, and the report says which were not.
        if (job.Consent?.WorkOnComputer != true)
        {
            problems.Add("Tick that the customer agreed to work on this computer.");
        }

        return problems;
    }
}
