/*
 * Decides whether a process may be ended and builds the text shown for that decision. Decide runs
 * its refusal checks in a fixed order and returns the first match, built by Refuse with one
 * paragraph and no confirm text. The checks are: pid 0; pid 4 or the name System; the caller's
 * pid; the critical flag; core names; Defender names; hosted critical services; and svchost with
 * unknown services. If no check refuses, it returns an allowed decision with a warning paragraph,
 * optional service and context paragraphs, a closing note and ConfirmText.
 */
using LanviVan.Core.Platform;

namespace LanviVan.Core.Processes;

public sealed record EndProcessTarget(int Pid, string Name, string DisplayName, string? Path,
    IReadOnlyList<HostedService> Services, bool ServicesKnown, bool? IsCritical);

public sealed record EndProcessDecision(bool Allowed, string Title, IReadOnlyList<string> Paragraphs, string? ConfirmText)
{
    /// <summary>
    /// Joins the paragraphs with single spaces, giving the whole message as one line.
    /// </summary>
    public string Reason => string.Join(" ", Paragraphs);
}

public static class EndProcessRules
{
    public const string ConfirmText = "End process";

    private static readonly HashSet<string> CoreNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Registry", "Memory Compression", "Secure System",
        "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe", "lsass.exe", "LsaIso.exe", "services.exe"
    };

    private static readonly HashSet<string> DefenderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "MsMpEng.exe", "NisSrv.exe", "MpDefenderCoreService.exe", "SecurityHealthService.exe", "MsSense.exe"
    };

    /// <summary>
    /// Matched case-insensitively against service short names, both in Decide and by callers of
    /// IsCriticalService.
    /// </summary>
    internal static readonly HashSet<string> CriticalServices = new(StringComparer.OrdinalIgnoreCase)
    {
        "RpcSs", "RpcEptMapper", "DcomLaunch", "LSM", "BrokerInfrastructure", "PlugPlay", "Power",
        "SystemEventsBroker", "Schedule", "EventLog", "EventSystem", "ProfSvc", "UserManager",
        "CoreMessagingRegistrar", "gpsvc", "Winmgmt", "BFE", "mpssvc", "Dhcp", "Dnscache", "nsi",
        "CryptSvc", "SamSs", "KeyIso", "StateRepository", "TimeBrokerSvc", "SENS", "Appinfo",
        "wuauserv", "UsoSvc", "WaaSMedicSvc", "TrustedInstaller",
        "WinDefend", "WdNisSvc", "Sense", "SecurityHealthService", "wscsvc", "MDCoreSvc",
        "Audiosrv", "AudioEndpointBuilder", "Themes", "netprofm", "NlaSvc", "LanmanWorkstation"
    };

    public static bool IsCriticalService(string name) => CriticalServices.Contains(name);

    public static EndProcessDecision Decide(EndProcessTarget target, int ownPid, ProcessPathContext ctx)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(ctx);
        string name = target.DisplayName;
        // The path is normalised once here, so every later folder comparison uses the same form.
        string? path = ProcessRules.NormalisePath(target.Path);

        if (target.Pid == 0) return Refuse(name, "This is not a program. It stands for the time the processor has nothing to do, so there is nothing to end.");
        if (target.Pid == 4 || target.Name.Equals("System", StringComparison.OrdinalIgnoreCase)) return Refuse(name, "This is Windows itself. Ending it is not possible and would stop the PC.");
        if (target.Pid == ownPid) return Refuse(name, "This is Brightfix itself. Close it with the window's close button, so it can finish what it is doing first.");
        // Only an explicit true refuses here; null means the flag could not be read, and the
        // process goes on to the other checks.
        if (target.IsCritical == true) return Refuse(name,
            "Windows marks this process as critical. Ending it makes Windows stop at once with a blue screen, and anything not saved on the PC is lost.");

        // A missing path counts as inside the Windows folder. So csrss.exe with no known path is
        // refused, while one with a path outside Windows passes this check.
        bool inWindows = path is null || ProcessRules.IsUnder(path, ctx.WindowsDir);

        if (CoreNames.Contains(target.Name) && inWindows) return Refuse(name,
            "This is part of Windows itself, and Windows cannot run without it. Ending it would stop the PC with a blue screen or sign everyone out.");

        // With a known path, the name alone is not enough: the file must sit in one of the folders
        // listed in IsDefenderPath.
        if (DefenderNames.Contains(target.Name) && (path is null || IsDefenderPath(path, ctx))) return Refuse(name,
            "This is Microsoft Defender, which protects this PC. Brightfix never switches off protection. To change Defender, use Windows Security.");

        // Any single critical service refuses the whole process, because ending it stops every
        // service it hosts.
        var critical = target.Services.Where(s => IsCriticalService(s.Name)).Select(ServiceLabel).ToList();
        if (critical.Count > 0) return Refuse(name,
            "It runs Windows services that the PC needs: " + Words.List(critical, 4) +
            ". Ending it can freeze the PC, cut off the internet or updates, or restart Windows.");

        // A Windows svchost.exe is refused only when its services are unknown or empty. With known
        // services, none of them critical, it falls through and may be ended.
        if (target.Name.Equals("svchost.exe", StringComparison.OrdinalIgnoreCase) && inWindows && (!target.ServicesKnown || target.Services.Count == 0)) return Refuse(name,
            "Brightfix could not tell which Windows services this one runs, so it leaves it alone. Ending the wrong one can freeze or restart the PC.");

        var paragraphs = new List<string> { $"{name} (process {target.Pid}) closes straight away, without a chance to save. Anything not saved in it is lost." };
        // All hosted services are listed here, since none of them reached the critical-service
        // refusal above.
        if (target.Services.Count > 0) paragraphs.Add("It also runs these Windows services, which stop with it: " + Words.List(target.Services.Select(ServiceLabel).ToList(), 4) + ". Windows may start them again.");
        // For explorer.exe, only the folder itself counts: it must be the Windows folder or
        // SysWow64, not a subfolder. Because of the else, an explorer.exe in those folders never
        // gets the paragraph about a fake system name.
        if (target.Name.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase) && path is not null &&
            (ProcessRules.SameFolder(Path.GetDirectoryName(path) ?? string.Empty, ctx.WindowsDir) ||
             ProcessRules.SameFolder(Path.GetDirectoryName(path) ?? string.Empty, ctx.SysWow64))) paragraphs.Add("The taskbar, Start and the desktop disappear for a moment. Windows normally brings them back by itself; if it does not, sign out and back in.");
        else if (ProcessRules.IsSystemName(target.Name) && path is not null && !inWindows) paragraphs.Add("It has the name of a Windows process but is not in the Windows folder, so it is not the real one.");
        paragraphs.Add("This cannot be undone, but you can start the program again afterwards.");
        // Allowed decisions carry ConfirmText, so callers can ask the user to confirm. Refusals
        // carry null.
        return new EndProcessDecision(true, "End " + name + "?", paragraphs, ConfirmText);
    }

    private static EndProcessDecision Refuse(string name, string reason) => new(false, "Brightfix will not end " + name, new[] { reason }, null);

    /// <summary>
    /// Uses the display name when it is not blank and differs from the short name; otherwise it
    /// falls back to the short name.
    /// </summary>
    private static string ServiceLabel(HostedService s) => !string.IsNullOrWhiteSpace(s.DisplayName) && s.DisplayName != s.Name ? s.DisplayName : s.Name;

    /// <summary>
    /// Besides the Defender folders under Program Files and ProgramData, any path under the Windows
    /// folder also counts.
    /// </summary>
    private static bool IsDefenderPath(string path, ProcessPathContext ctx) =>
        ProcessRules.IsUnder(path, ctx.WindowsDir) ||
        ProcessRules.IsUnder(path, Path.Combine(ctx.ProgramFiles, "Windows Defender")) ||
        ProcessRules.IsUnder(path, Path.Combine(ctx.ProgramFiles, "Windows Defender Advanced Threat Protection")) ||
        ProcessRules.IsUnder(path, Path.Combine(ctx.ProgramData, "Microsoft", "Windows Defender")) ||
        ProcessRules.IsUnder(path, Path.Combine(ctx.ProgramData, "Microsoft", "Windows Defender Advanced Threat Protection"));
}
