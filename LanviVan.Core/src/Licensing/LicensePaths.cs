using LanviVan.Core.Logging;

namespace LanviVan.Core.Licensing;

/// <summary>
/// Where the records live. One record names one place, so two processes always
/// agree about a license.
/// </summary>
public sealed record LicensePaths(
    string LicenseFile,
    string TrialFile,
    string JobsFolder,
    string ProceduresFolder)
{
    /// <summary>
    /// A license to use this machine lives here, beside the log, because
    /// <see cref="LogPaths.Shared"/> decides where that is (beside the program in
    /// a portable copy).
    /// </summary>
    public string LicenseFile { get; init; } = LicenseFile;

    public string TrialFile { get; init; } = TrialFile;
    public string JobsFolder { get; init; } = JobsFolder;
    public string ProceduresFolder { get; init; } = ProceduresFolder;

    /// <summary>
    /// The current Founders year on this machine.
    /// </summary>
    public string? FoundersFile { get; init; }

    /// <summary>
    /// The license and trial records sit beside the log, so a portable copy keeps them with the
    /// program. The Founders record is always tied to this PC, wherever the program runs.
    /// </summary>
    public static LicensePaths Default => new(
        LicenseFile: LogPaths.Shared("license.txt"),
        TrialFile: LogPaths.Shared("technician-trial.txt"),
        JobsFolder: LogPaths.Jobs,
        ProceduresFolder: LogPaths.Procedures)
    {
        FoundersFile = LogPaths.ForThisPc("founders.txt")
    };
}
