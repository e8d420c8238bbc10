namespace LanviVan.Core.Reporting;

/// <summary>
/// A single machine fact shown under "Your machine" — a label and its value — already turned into display text before
/// it reaches a reporter, so every format renders the exact same string.
/// </summary>
public sealed record ReportFact(string Label, string Value);
