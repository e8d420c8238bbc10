using System.Diagnostics.CodeAnalysis;

namespace LanviVan.Core.Background;

/// <summary>Everything the rules need to see about the copy of Brightfix that is running.</summary>
/// <param name="IsPortable">True when the ZIP release ran, or /portable was used.</param>
/// <param name="ExePath">The exe this process started from.</param>
/// <param name="IsInstalledCopy">True when the installer laid this copy down.</param>
/// <param name="ProgramFilesFolders">The folders this copy counts as installed under.</param>
/// <param name="SignedByPublisher">True when the exe is signed by the right publisher.</param>
/// <param name="SignedInIsProcessUser">True when this process is the same account as the one
/// signed in to Windows.</param>
/// <param name="SignedInSid">The signed-in account's SID, e.g. "S-1-5-21-...-1001".</param>
/// <param name="SignedInName">The signed-in account's domain account name.</param>
public sealed record BackgroundTaskFacts(
    bool IsPortable,
    string ExePath,
    bool IsInstalledCopy,
    IReadOnlyList<string> ProgramFilesFolders,
    bool SignedByPublisher,
    bool SignedInIsProcessUser,
    string SignedInSid,
    string? SignedInName = null);

/// <summary>The rules' answer, with the reason in plain English.</summary>
public sealed record BackgroundTaskVerdict(bool CanSchedule, string? Reason)
{
    /// <summary>Could schedule.</summary>
    public static BackgroundTaskVerdict Yes { get; } = new(true, null);

    /// <summary>Refuses, with the plain-English reason.</summary>
    public static BackgroundTaskVerdict No(string reason) => new(false, reason);
}

/// <summary>
/// Decides whether this copy of Brightfix may schedule Autopilot and Watchdog: it must not be
/// portable, must be installed under Program Files, signed by the publisher, and run as the
/// account signed in to Windows.
/// </summary>
public static class BackgroundTaskRules
{
    /// <summary>Why the portable copy is refused. Kept as a constant so a test checks the wording.</summary>
    public const string PortableReason =
        "Autopilot and Watchdog need Brightfix installed on this PC. A copy run from a USB drive or a folder never schedules anything, so it leaves nothing running behind when the drive is unplugged.";

    /// <summary>Why a copy outside Program Files is refused.</summary>
    public const string NotInstalledReason =
        "Autopilot and Watchdog run from the installed copy of Brightfix in Program Files. Install Brightfix to use them.";

    /// <summary>Why an unsigned copy is refused.</summary>
    public const string NotSignedReason =
        "This copy of Brightfix is not signed by Contoso Software, so it does not schedule anything. Install it from download.example.";

    /// <summary>Why a different account is refused.</summary>
    public const string OtherAccountReason =
        "Brightfix is running as a different account from the one signed in to Windows. Autopilot and Watchdog run as the person signed in, so sign in with an administrator account to turn them on.";

    /// <summary>Why no signed-in user could be found (service, Windows To Go).</summary>
    public const string NoUserReason =
        "Windows did not say who is signed in, so nothing can be scheduled right now.";

    /// <summary>
    /// Decides, from facts already gathered, whether this copy may schedule background work.
    /// </summary>
    public static BackgroundTaskVerdict Decide(BackgroundTaskFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // The checks run in a fixed order and the first failure wins, so a portable copy always
        // gets the portable reason even if it is also unsigned or outside Program Files.
        if (facts.IsPortable)
        {
            return BackgroundTaskVerdict.No(PortableReason);
        }

        // The installer flag alone is not enough: the exe path must also sit inside one of the
        // listed folders, so a copy claiming to be installed but run elsewhere is refused.
        if (!facts.IsInstalledCopy || !IsUnderProgramFiles(facts.ExePath, facts.ProgramFilesFolders))
        {
            return BackgroundTaskVerdict.No(NotInstalledReason);
        }

        if (!facts.SignedByPublisher)
        {
            return BackgroundTaskVerdict.No(NotSignedReason);
        }

        if (!facts.SignedInIsProcessUser)
        {
            return BackgroundTaskVerdict.No(OtherAccountReason);
        }

        // Every real account SID starts "S-1-5-", so a blank or other SID (a well-known one such
        // as "S-1-1-0") means no real signed-in user and refuses with the no-user reason.
        if (string.IsNullOrWhiteSpace(facts.SignedInSid) || !facts.SignedInSid.StartsWith("S-1-5-", StringComparison.Ordinal))
        {
            return BackgroundTaskVerdict.No(NoUserReason);
        }

        return BackgroundTaskVerdict.Yes;
    }

    /// <summary>
    /// True when the exe is in one of the installed folders. Checked on the path text alone.
    /// </summary>
    public static bool IsUnderProgramFiles(string exePath, IReadOnlyList<string> programFiles)
    {
        // Any ".." segment is refused outright rather than resolved, so "C:\Program
        // Files\..\Temp\x.exe" can never count as installed.
        if (string.IsNullOrWhiteSpace(exePath) || exePath.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        // A UNC path is not one of the installed folders, whatever it spells.
        if (exePath.StartsWith(@"\\", StringComparison.Ordinal) || !Path.IsPathFullyQualified(exePath))
        {
            return false;
        }

        if (!exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string full;
        try
        {
            // GetFullPath works on the text alone and does not touch the drive; only these
            // malformed-path failures turn into "not installed", any other exception still
            // escapes.
            full = Path.GetFullPath(exePath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        foreach (var folder in programFiles)
        {
            // Blank entries are skipped, since an empty root would become a lone separator and
            // match too much.
            if (string.IsNullOrWhiteSpace(folder))
            {
                continue;
            }

            // The separator is appended so a sibling folder does not match: "C:\Program Files"
            // becomes "C:\Program Files\", which "C:\Program Files Evil\x.exe" does not start
            // with.
            var root = Path.TrimEndingDirectorySeparator(folder.Trim()) + Path.DirectorySeparatorChar;
            // The length test rejects the folder itself; something must follow the separator for
            // the path to count as inside it.
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length)
            {
                return true;
            }
        }

        return false;
    }
}
