namespace LanviVan.Core.Processes;

/// <summary>The transport a connection uses. TCP comes first so lists sorted by it show TCP first.</summary>
public enum ConnectionProtocol
{
    Tcp,
    Udp
}

/// <summary>
/// A TCP connection's state. The numbers are the MIB_TCP_STATE values the IP helper table rows
/// carry, because the rows are cast straight to this enum. UDP rows have no state and use
/// <see cref="Unknown"/>.
/// </summary>
public enum TcpConnectionState
{
    Unknown = 0,
    Closed = 1,
    Listen = 2,
    SynSent = 3,
    SynReceived = 4,
    Established = 5,
    FinWait1 = 6,
    FinWait2 = 7,
    CloseWait = 8,
    Closing = 9,
    LastAck = 10,
    TimeWait = 11,
    DeleteTcb = 12
}

/// <summary>
/// The mandatory integrity label a process token carries, lowest trust first, so comparisons by
/// order mean "at least this trusted".
/// </summary>
public enum IntegrityLevel
{
    Unknown,
    Untrusted,
    Low,
    Medium,
    MediumPlus,
    High,
    System,
    Protected
}

/// <summary>What about a running program was judged worth a second look.</summary>
public enum ProcessFlagKind
{
    /// <summary>It carries a Windows program's name but runs from somewhere else.</summary>
    WrongFolderForName,

    /// <summary>Its signature does not check out.</summary>
    BadSignature,

    /// <summary>It carries no signature.</summary>
    Unsigned,

    /// <summary>Its name imitates a Windows program's name.</summary>
    LookAlikeName,

    /// <summary>It runs from the Public folder.</summary>
    RunsFromPublic,

    /// <summary>It runs from a Downloads folder.</summary>
    RunsFromDownloads,

    /// <summary>It runs loose in the root of AppData.</summary>
    RunsFromAppDataRoot,

    /// <summary>It runs from a temporary folder.</summary>
    RunsFromTemp
}

/// <summary>
/// How a capture checks signatures. <see cref="Off"/> is the same value as <see cref="None"/>, so
/// a capture that asks for no checks neither checks nor queues paths for a worker that never runs.
/// </summary>
public enum SignatureMode
{
    /// <summary>No signature checks.</summary>
    None,

    /// <summary>Another name for <see cref="None"/>.</summary>
    Off = None,

    /// <summary>Checked by a background worker; results may arrive after the capture returns.</summary>
    Background,

    /// <summary>Checked before the capture returns.</summary>
    Wait
}
