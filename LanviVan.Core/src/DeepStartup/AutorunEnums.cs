namespace LanviVan.Core.DeepStartup;

/// <summary>
/// Where Windows was told to run something. The declaration order is the order of the report's
/// groups, because the report loops over every value.
/// </summary>
public enum AutorunArea
{
    /// <summary>Run, RunOnce, RunOnceEx and the policy Run keys.</summary>
    RegistryRun,

    /// <summary>The user's and the all users Startup folders.</summary>
    StartupFolder,

    /// <summary>Winlogon's Shell, Userinit and friends.</summary>
    SignIn,

    /// <summary>Image File Execution Options debuggers and silent-exit monitors.</summary>
    ProgramRedirect,

    /// <summary>AppInit_DLLs and AppCertDlls.</summary>
    DllInjection,

    /// <summary>Windows services.</summary>
    Service,

    /// <summary>Drivers that load by themselves.</summary>
    Driver,

    /// <summary>Task Scheduler tasks.</summary>
    ScheduledTask,

    /// <summary>Permanent WMI event subscriptions.</summary>
    WmiSubscription
}

/// <summary>
/// Whether the file an entry starts was found. <see cref="Unknown"/> is the default because an
/// entry with no file to check (a WMI script) must never read as present or missing.
/// </summary>
public enum AutorunFileState
{
    /// <summary>There is no file to check.</summary>
    Unknown,

    /// <summary>The file exists; its signature and company are checked.</summary>
    Present,

    /// <summary>The file is not there.</summary>
    Missing
}

/// <summary>
/// Something about an entry that keeps it visible and worth a look. Each is its own bit, because
/// the watchdog ORs an entry's flags into one number that must differ for every set of them.
/// </summary>
public enum AutorunFlag
{
    FileMissing = 1,
    BadSignature = 2,
    Unsigned = 4,
    WritableFolder = 8,
    HiddenCommand = 16
}
