namespace LanviVan.Core.Jobs;

/// <summary>Every job that could be read, newest first, and how many job files could not be.</summary>
public sealed record JobLoadResult(IReadOnlyList<JobRecord> Jobs, int Unreadable);
