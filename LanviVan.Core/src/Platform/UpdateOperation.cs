namespace LanviVan.Core.Platform;

/// <summary>
/// What a Windows Update history entry did. The numbers are the Windows Update Agent's
/// UpdateOperation values, because the history reader casts the COM integer straight to this.
/// </summary>
public enum UpdateOperation
{
    /// <summary>Not reported.</summary>
    Unknown = 0,

    /// <summary>uoInstallation.</summary>
    Installation = 1,

    /// <summary>uoUninstallation.</summary>
    Uninstallation = 2,
}

/// <summary>
/// How a Windows Update operation ended. The numbers are the Windows Update Agent's
/// OperationResultCode values, cast straight from COM.
/// </summary>
public enum UpdateResult
{
    /// <summary>orcNotStarted.</summary>
    NotStarted = 0,

    /// <summary>orcInProgress.</summary>
    InProgress = 1,

    /// <summary>orcSucceeded.</summary>
    Succeeded = 2,

    /// <summary>orcSucceededWithErrors.</summary>
    SucceededWithErrors = 3,

    /// <summary>orcFailed.</summary>
    Failed = 4,

    /// <summary>orcAborted.</summary>
    Aborted = 5,
}
