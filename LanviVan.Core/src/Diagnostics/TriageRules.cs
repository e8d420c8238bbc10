using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Diagnostics;

/// <summary>
/// One row of triage knowledge: what a named (provider, event ID) pair in an
/// Exchange diagnostic log usually means, and what to do about it.
/// </summary>
public sealed record TriageRule(
  string Key,
  string Log,
  IReadOnlyList<string> Providers,
  IReadOnlyList<int> EventIds,
  string Title,
  string Meaning,
  string Advice,
  FindingSeverity Severity)
{
  // Benign on their own: a burst of one of these is noise for ticketing.
  public bool Noise { get; init; }

  // Only the count matters; the message text says nothing useful.
  public bool CountOnly { get; init; }

  // Presentation-only: how the dominant culprit is named, and how the
  // top-offender column is titled.
  public Func<LoggedEvent, string>? Offender { get; init; }
  /// <summary>
  /// Column title used when the rule sets no title of its own; rules can override it with an init
  /// value.
  /// </summary>
  public string OffenderWord { get; init; } = "Most often";

  /// <summary>
  /// Event id must match exactly, but the provider name is compared case-insensitively against any
  /// listed provider.
  /// </summary>
  public bool Matches(string provider, int eventId)
  {
    return EventIds.Contains(eventId) &&
      Providers.Any(p => string.Equals(p, provider, StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// Shorthand for matching an event by its provider and id.
  /// </summary>
  public bool Matches(LoggedEvent e)
  {
    return Matches(e.Provider, e.EventId);
  }

  // One clause per event id, joined with "or".
  public string IdFilter =>
    "(" + string.Join(" or ", EventIds.Select(id => $"EventID={id}")) + ")";
}

/// <summary>
/// What the triage pass found out about one rule: whether it has fired
/// recently, when, and who it is about most often.
/// </summary>
/// <remarks>
/// <see cref="CountIsFloor"/> marks counts that are only a lower bound,
/// because older records may no longer be present in the log.
/// </remarks>
public sealed record TriageOutcome(
  TriageRule Rule,
  int Last7,
  int Last30,
  DateTime? FirstSeenUtc,
  DateTime? LastSeenUtc,
  string? TopOffender,
  int TopOffenderCount,
  FindingSeverity Severity,
  IReadOnlyList<LoggedEvent> Newest,
  bool CountIsFloor)
{
  /// <summary>
  /// Only the 30-day count is checked, so a rule seen only in the last 7 days still counts, since
  /// those days fall inside the 30.
  /// </summary>
  public bool Any => Last30 > 0;
}
