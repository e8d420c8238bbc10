namespace LanviVan.Core.Diagnostics;

/// <summary>
/// The role Microsoft Defender holds on this machine, as decided by <see cref="DefenderFacts.RoleOf"/>.
/// </summary>
public enum DefenderRole
{
    /// <summary>Neither the running mode nor the antivirus flag could be read.</summary>
    Unknown,

    /// <summary>Defender is the active antivirus.</summary>
    Active,

    /// <summary>Another antivirus is in charge; Defender only scans when asked.</summary>
    Passive,

    /// <summary>Defender runs in EDR block mode behind another antivirus.</summary>
    EdrBlock,

    /// <summary>Defender is switched off.</summary>
    Off,

    /// <summary>Defender's status classes are absent, so nothing about it can be read.</summary>
    Missing,
}

/// <summary>
/// The kind of Defender scan to start. The numbers are the ScanType values MSFT_MpScan.Start takes,
/// so the value is sent to WMI as it stands.
/// </summary>
public enum DefenderScanKind
{
    /// <summary>A quick scan (ScanType 1).</summary>
    Quick = 1,

    /// <summary>A full scan (ScanType 2).</summary>
    Full = 2,
}
