namespace LanviVan.Core.Background;

/// <summary>
/// A notification that could not be shown when it was raised (the daily limit was used up, or
/// Windows would not show it), kept in <see cref="BackgroundState.HeldNotices" /> for a later run.
/// </summary>
/// <param name="Message">The notification itself.</param>
/// <param name="HeldAt">When it was first held back.</param>
/// <param name="Kind">The alert kind it came from, when it came from an alert.</param>
public sealed record PendingNotice(ToastMessage Message, DateTimeOffset HeldAt, string? Kind = null);
