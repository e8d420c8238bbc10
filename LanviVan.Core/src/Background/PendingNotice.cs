namespace LanviVan.Core.Background;

/// <summary>
/// A notification that could not be shown when it was raised (the daily limit was used up, or
/// Windows would not show it), kept in <see cref="BackgroundState.HeldNotices" /> for a later run.
/// </summary>
/// <param name="Message">The notification itself.</param>
public sealed record PendingNotice(ToastMessage Message);
