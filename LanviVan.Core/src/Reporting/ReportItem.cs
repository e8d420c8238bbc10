using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Reporting;

/// <summary>
/// One <see cref="ResultItem"/> rendered for a human: its outcome, its before → after values (already formatted as
/// display strings), and its per-outcome detail — the removal reason or the friendlier skip wording — both passed
/// through unchanged.
/// </summary>
public sealed record ReportItem(
    string Key,
    string Label,
    ItemOutcome Outcome,
    string? ValueBefore,
    string? ValueAfter,
    FindingSeverity? SeverityBefore,
    FindingSeverity? SeverityAfter,
    string? Reason,
    string? Advice);
