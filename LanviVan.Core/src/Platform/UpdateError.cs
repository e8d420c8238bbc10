using System.Diagnostics.CodeAnalysis;

namespace LanviVan.Core.Platform;

/// <summary>One failure code, what it means in words, and what to do about it.</summary>
[SuppressMessage("Maintainability", "CA1515:Consider making public types internal", Justification = "App-only.")]
public sealed record UpdateErrorAdvice(string Code, string Meaning, string NextStep, string? ToolId);

/// <summary>
/// What a Windows Update failure code means, in plain language.
/// </summary>
/// <remarks>
/// <para>
/// Deliberately short: a handful of codes an update commonly fails with.
/// </para>
/// <para>Unknown codes still come back with something to say, so a failure is never met with nothing.</para>
/// </remarks>
[SuppressMessage("Maintainability", "CA1515:Consider making public types internal", Justification = "App-only.")]
public static class UpdateErrors
{
    /// <summary>The id of the Windows Update repair.</summary>
    public const string WindowsUpdateRepairId = "repair-windows-update";

    /// <summary>The id of the system file repair.</summary>
    public const string SystemFileRepairId = "repair-system-files";

    /// <param name="hresult">The 32-bit result Windows reported.</param>
    /// <remarks>
    /// A displayed failure code: a 0x prefix and 8 uppercase hex digits.
    /// </remarks>
    [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider",
        Justification = "Hex of a Windows error code; locale cannot change the digits.")]
    public static string Format(int hresult) => $"0x{(uint)hresult:X8}";

    /// <summary>What one failure code means and what to do about it.</summary>
    public static UpdateErrorAdvice Explain(int hresult)
    {
        // Format is used for both outcomes, so the code shown always matches what Windows
        // displays. For example, a code of -1 becomes "0xFFFFFFFF".
        var code = Format(hresult);
        // The lookup key is the same unchecked unsigned reinterpretation used to build Known, so
        // negative HRESULTs match their table entries. An unknown code still gets a meaning and a
        // next step, with no tool to offer. Callers can use IsKnown to tell this generic advice
        // apart from advice written for a specific failure.
        return Known.TryGetValue(unchecked((uint)hresult), out var advice)
            ? new UpdateErrorAdvice(code, advice.Meaning, advice.NextStep, advice.ToolId)
            : new UpdateErrorAdvice(code,
                "Windows reported an error this tool does not have a plain explanation for.",
                "Search Microsoft's support site for " + code + ".", null);
    }

    /// <summary>
    /// Whether the code has advice written for it, which a caller needs in order to know that <see cref="Explain"/> handed back the generic advice rather than one written for the failure.
    /// </summary>
    public static bool IsKnown(int hresult) => Known.ContainsKey(unchecked((uint)hresult));

    // Keyed by the signed code reinterpreted as unsigned.
    private static readonly Dictionary<uint, (string Meaning, string NextStep, string? ToolId)> Known = new()
    {
        [unchecked((uint)-2146498270)] = ("The update could not finish setting up. The usual causes are a hidden boot partition that is too full, or a VPN blocking the download.",
            "Disconnect any VPN and try again. If it fails again, look at the boot partition line below.", null),
        [unchecked((uint)-2147023293)] = ("The update could not be installed. For recovery environment updates this usually means the hidden recovery partition is too small.",
            "If the failed update mentions the recovery environment (WinRE), this can be left alone: Microsoft has published how to resize the partition, and it is not a job for an automatic tool.", null),
        [unchecked((uint)-2146498529)] = ("Windows could not find files it needs to finish the update. Its own store of spare files may be damaged.",
            "Run System File Repair.", "repair-system-files"),
        [unchecked((uint)-2147010798)] = ("Some of Windows' own files needed for the update are missing or damaged.",
            "Run System File Repair.", "repair-system-files"),
        [unchecked((uint)-2146498511)] = ("The update needs an earlier update that is missing or damaged.",
            "Run System File Repair, then check for updates again.", "repair-system-files"),
        [unchecked((uint)-2147024894)] = ("Windows Update's own working files are missing or out of step.",
            "Run Windows Update Repair.", WindowsUpdateRepairId),
        [unchecked((uint)-2147024893)] = ("Windows Update's own working files are missing or out of step.",
            "Run Windows Update Repair.", WindowsUpdateRepairId),
        [unchecked((uint)-2145083131)] = ("Windows Update's download service got stuck.",
            "Run Windows Update Repair.", WindowsUpdateRepairId),
        [unchecked((uint)-2145124300)] = ("The update download did not complete.",
            "Check the internet connection, then try again. If it keeps happening, run Windows Update Repair.", WindowsUpdateRepairId),
        [unchecked((uint)-2145107924)] = ("Windows could not reach the update servers.",
            "Check the internet connection and any proxy or VPN, then try again.", null),
        [unchecked((uint)-2147024784)] = ("The drive ran out of space during the update.",
            "Free some space with Free up space in Brightfix, then try again.", null),
        [unchecked((uint)-2147024864)] = ("Another program had a file open that the update needed, often antivirus or a backup tool.",
            "Restart the computer and try again.", null),
        [unchecked((uint)-2146498491)] = ("The update did not suit this version of Windows.",
            "Nothing to do here. Windows Update will offer the right one.", null),
        [unchecked((uint)-2145124329)] = ("This update is not meant for this computer.",
            "Nothing to do here.", null),
        [unchecked((uint)-2147021879)] = ("A restart is needed before the update can finish.",
            "Restart the computer.", null),
        [unchecked((uint)-2147024883)] = ("An update file was damaged while downloading.",
            "Run Windows Update Repair, then try again.", WindowsUpdateRepairId),
    };
}
