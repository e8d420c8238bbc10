namespace LanviVan.Core.Boot;

/// <summary>
/// What the monitor knows about the PC's startups: whether the newest ones, compared
/// with how this PC usually starts, are clearly slower.
/// </summary>
public sealed record SlowdownVerdict(
    bool IsSlower,
    long RecentMs,
    long EarlierMs,
    BootSlowSummary? LikelyCause,
    string Reason);
