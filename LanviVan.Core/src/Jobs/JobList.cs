namespace LanviVan.Core.Jobs;

/// <summary>The words for a job's status.</summary>
public static class JobList
{
    /// <summary>The status as the job list and the report show it.</summary>
    public static string StatusText(JobStatus status) => status switch
    {
        JobStatus.Open => "Open",
        JobStatus.WaitingOnCustomer => "Waiting on customer",
        JobStatus.Closed => "Closed",
        _ => status.ToString(),
    };
}
