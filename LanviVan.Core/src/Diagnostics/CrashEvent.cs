using System;
using System.Collections.Generic;

namespace LanviVan.Core.Diagnostics;

/// <summary>
/// One crash the machine suffered, from whichever record held it.
/// </summary>
public sealed record CrashEvent(
    /// <summary>Which record this came from.</summary>
    CrashSource Source,
    /// <summary>When the record was logged.</summary>
    DateTime LoggedUtc,
    /// <summary>When the system says it crashed.</summary>
    DateTime WhenUtc)
{
    /// <summary>The bugcheck code, or null when the record did not say.</summary>
    public uint? StopCode { get; init; }

    /// <summary>The bugcheck's up to four parameters.</summary>
    public IReadOnlyList<ulong> Parameters { get; init; } = [];

    /// <summary>Whether the shutdown was caused by the power button.</summary>
    public bool PowerButton { get; init; }

    /// <summary>Whether the machine was in (or just leaving) sleep when it went down.</summary>
    public bool DuringSleep { get; init; }

    /// <summary>The memory dump named by the record, when there is one; null when the crash left none.</summary>
    public string? DumpPath { get; init; }

    /// <summary>The record's own description, trimmed; what the report quotes when there is no dump.</summary>
    public string Detail { get; init; } = string.Empty;
}
