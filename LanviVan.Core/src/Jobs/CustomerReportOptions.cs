/*
 * Immutable record of two boolean options, both false when omitted.
 */
namespace LanviVan.Core.Jobs;

public sealed record CustomerReportOptions(bool IncludeTechnicianDetails = false, bool IncludeAmountDue = false);
