namespace LanviVan.Core.Platform;

/// <summary>
/// Who is protecting this PC against malware, as <see cref="AntivirusStatus"/> judges it.
/// A tri-state with an unknown, because "could not tell" is not "nobody".
/// </summary>
public enum ProtectionOwner
{
    /// <summary>Nothing could be decided from what was read.</summary>
    Unknown,

    /// <summary>No antivirus is protecting the PC.</summary>
    Nobody,

    /// <summary>Microsoft Defender is protecting the PC.</summary>
    Defender,

    /// <summary>Another antivirus is in charge.</summary>
    ThirdParty,
}
