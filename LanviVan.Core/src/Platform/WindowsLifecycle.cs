namespace LanviVan.Core.Platform;

/// <summary>
/// Static, side-effect-free decisions about a caller's Windows edition against the published
/// Windows 10 lifecycle.
/// </summary>
public static class WindowsLifecycle
{
    /// <summary>Last servicing update for ordinary Windows 10 (22H2), 14 October 2025.</summary>
    public static readonly DateTime Windows10EndOfSupport = new(2025, 10, 14);

    /// <summary>Extended Security Updates run through 12 October 2027.</summary>
    public static readonly DateTime ExtendedSecurityUpdatesEnd = new(2027, 10, 12);

    /// <summary>Official support and deployment page for <see cref="ExtendedSecurityUpdatesEnd"/>.</summary>
    public const string ExtendedSecurityUpdatesPage =
        "https://www.microsoft.com/windows/extended-security-updates";

    // Published release builds. Any build below FirstWindows10Build is not a Windows 10
    // build and never qualifies.
    internal const int FirstWindows11Build = 22000;
    /// <summary>
    /// 22H2 is the last Windows 10 feature release; builds from here to 21999 count as 22H2.
    /// </summary>
    internal const int Windows10Version22H2Build = 19045;
    internal const int FirstWindows10Build = 10240;

    /// <summary>
    /// Classifies <paramref name="build"/> against the published 22H2 lifecycle.
    /// </summary>
    public static Windows10Status Classify(int build, string? edition)
    {
        // Both bounds are needed: below 10240 is older Windows and 22000 or above is Windows 11.
        if (build < FirstWindows10Build || build >= FirstWindows11Build)
        {
            return Windows10Status.NotWindows10;
        }

        // A Windows 10 Server build has its own lifecycle that is not in the published 22H2 dates.
        if (edition is not null && edition.Contains("Server", StringComparison.OrdinalIgnoreCase))
        {
            // Server editions are checked before EnterpriseS so a server build never reads as
            // long-term servicing.
            return Windows10Status.NotWindows10;
        }

        // EnterpriseS editions are long-term servicing releases.
        if (edition is not null && edition.Contains("EnterpriseS", StringComparison.OrdinalIgnoreCase))
        {
            // Contains also matches "EnterpriseSN"; this check must come before the build-number
            // check so an LTSC build is never reported as OlderThan22H2.
            return Windows10Status.LongTermServicing;
        }

        return build < Windows10Version22H2Build
            ? Windows10Status.OlderThan22H2
            : Windows10Status.Version22H2;
    }

    /// <summary>
    /// True for Home/Pro/Pro Education and for an unknown edition. False for the business,
    /// education and Windows 10 IoT Enterprise/LTSC choices from
    /// https://support.microsoft.com/windows/windows-10-end-of-support-options-19ad73b9-5033-4435-8dd0-b0f3e0a938ac.
    /// </summary>
    public static bool IsConsumerEdition(string? edition)
    {
        // An unknown edition counts as consumer. The prefix checks also exclude forms such as
        // "EnterpriseS", "EducationN" and "IoTEnterprise".
        return edition is null
            || (!edition.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase)
                && !edition.StartsWith("Education", StringComparison.OrdinalIgnoreCase)
                && !edition.StartsWith("IoT", StringComparison.OrdinalIgnoreCase));
    }
}
