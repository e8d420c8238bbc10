namespace LanviVan.Core.Background;

/// <summary>
/// What the last background Autopilot run did, so the GUI can show the outcome of a run that happened while it was closed.
/// </summary>
/// <remarks>
/// A count, a date and a sentence are not personal information. The time is a <see cref="DateTimeOffset"/> so its age is not a guess
/// about whose clock read it.
/// </remarks>
public sealed record AutopilotRunRecord
{
	/// <summary>When the run finished, with the computer's own UTC offset.</summary>
	public DateTimeOffset When { get; init; }

	/// <summary>True when the run went to the end; false when it stopped early.</summary>
	public bool Completed { get; init; }

	/// <summary>How many changes the run made.</summary>
	public int Changes { get; init; }

	/// <summary>Space the run cleared.</summary>
	public long BytesCleared { get; init; }

	/// <summary>What happened, as a sentence.</summary>
	public string Summary { get; init; }
		= string.Empty;

	/// <summary>Path of the written report, or <see langword="null"/> when none could be written.</summary>
	public string? ReportFile { get; init; }
}
