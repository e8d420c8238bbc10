namespace LanviVan.Core.Jobs;

/// <summary>A job's billing state in one line, for the job list.</summary>
/// <param name="Label">What stands, such as "Invoice INV-0004, paid".</param>
/// <param name="Amount">The total it is for, formatted; empty when there is none.</param>
/// <param name="Tone">"Good", "Warning" or "Info".</param>
public sealed record JobBillingSummary(string Label, string Amount, string Tone);
