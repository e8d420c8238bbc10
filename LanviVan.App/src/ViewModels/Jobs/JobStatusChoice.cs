using LanviVan.Core.Jobs;

namespace LanviVan.App.ViewModels.Jobs;

/// <summary>What a job's status can be moved to next, in words.</summary>
public sealed record JobStatusChoice(JobStatus Status, string Label);
