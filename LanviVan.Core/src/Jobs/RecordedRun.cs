using LanviVan.Core.History;

namespace LanviVan.Core.Jobs;

/// <summary>A history entry together with the plain lines recorded for it.</summary>
public sealed record RecordedRun(HistoryEntry Entry, IReadOnlyList<string> Lines);
