namespace LanviVan.Core.Background;

/// <summary>
/// One kind of noticeable change a background pass can watch for.
/// </summary>
/// <remarks>
/// This is the source of truth for which alerts exist.
/// </remarks>
public sealed record BackgroundAlertKind(string Id, string Label, string Note);

/// <summary>
/// The kinds <see cref="BackgroundAlertKind" /> names.
/// </summary>
public static class BackgroundAlertKinds
{
    /// <summary>A new program is set to start when Windows starts.</summary>
    public const string Startup = "startup";

    /// <summary>A browser's home page or default search has changed on its own.</summary>
    public const string Browser = "browser";

    /// <summary>A remote-access program is installed — the tell in most tech-support scams.</summary>
    public const string RemoteAccess = "remote-access";

    /// <summary>A drive has started reporting a worse predicted failure.</summary>
    public const string DriveHealth = "drive-health";

    /// <summary>The main drive has filled up.</summary>
    public const string LowSpace = "low-space";

    /// <summary>Crashes or hangs have begun shortly after an update.</summary>
    public const string CrashAfterUpdate = "crash-after-update";

    /// <summary>Whether <paramref name="id" /> names a kind this build knows how to watch for.</summary>
    public static bool IsKnown(string id) => All.Any(k => string.Equals(k.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every alert kind, with the plain words the Settings page gets its checkboxes from.
    /// </summary>
    public static IReadOnlyList<BackgroundAlertKind> All { get; } =
    [
        new(Startup, "A new program starts with Windows", "So you can check it is one you meant to install."),
        new(Browser, "Your browser's home page or search changes", "The usual sign of a browser hijacker."),
        new(RemoteAccess, "A remote access program appears", "Scammers install these to take over a PC."),
        new(DriveHealth, "A drive's health gets worse", "Time to back up before it fails."),
        new(LowSpace, "The main drive is nearly full", "Windows slows down and updates fail when it fills up."),
        new(CrashAfterUpdate, "Crashes start after an update", "So the update can be looked at before it gets worse."),
    ];
}
