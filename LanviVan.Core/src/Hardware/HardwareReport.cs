/*
 * Groups findings, planned changes and warning strings into one positional record.
 */
using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Hardware;

public sealed record HardwareReport(
    IReadOnlyList<Finding> Findings,
    IReadOnlyList<PlannedChange> Changes,
    IReadOnlyList<string> Warnings);
