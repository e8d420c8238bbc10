namespace LanviVan.Core.Startup;

/// <summary>
/// What the startup advisor says about one item. <see cref="Unknown"/> is the default, so an
/// advice nobody filled in is never read as a suggestion either way.
/// </summary>
public enum StartupVerdict
{
    /// <summary>No verdict was worked out; nothing is logged or shown for it.</summary>
    Unknown,

    /// <summary>Leave it on: something the user relies on needs it.</summary>
    KeepOn,

    /// <summary>No suggestion either way; the reason says why.</summary>
    UpToYou,

    /// <summary>Switching it off is suggested.</summary>
    SuggestOff
}
