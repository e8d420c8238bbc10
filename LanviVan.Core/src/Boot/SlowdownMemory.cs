using System;

namespace LanviVan.Core.Boot;

/// <summary>
/// What the monitor already reported, so one slowdown is reported once. Stored in the
/// history, which is the only thing that remembers between runs.
/// </summary>
public sealed record SlowdownMemory(bool Active = false, DateTimeOffset? AlertedAt = null, long AlertedRecentMs = 0)
{
    /// <summary>
    /// Nothing reported yet, so the first lasting slowdown will raise an alert.
    /// </summary>
    public static SlowdownMemory None { get; } = new(false, null, 0);
}
