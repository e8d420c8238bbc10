/*
 * Reads this computer's protection state from CIM queries and HKLM registry values, turns each
 * check into a Finding, and proposes PlannedChanges only to switch Defender real-time protection
 * or a disabled firewall profile back on. AnalyzeAsync runs its checks in a fixed order, reporting
 * progress as it goes, and returns findings, changes and warnings together. ExecuteAsync later
 * receives that AnalysisResult and acts only on selected changes whose State is the private
 * SecurityFix record, so it only runs changes built by this class's own analysis. Firewall fixes
 * run netsh, and the Defender fix runs PowerShell and then queries Defender again to decide
 * whether it worked. UndoAsync always refuses.
 */
using System.Management;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using Microsoft.Win32;

namespace LanviVan.Core.Modules;

/// <summary>
/// Finds the things that are supposed to be protecting this computer and aren't: antivirus that has
/// been switched off, a firewall profile that lets everything through, and the protections an attacker
/// switches off first.
///
/// This only ever switches protection back on. Everything else it looks at is reported and left alone,
/// and turning a protection off is refused outright.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SecuritySweepModule : IToolModule
{
    /// <summary>
    /// ExecuteAsync passes this to powershell.exe. The escaped quotes keep the whole
    /// Set-MpPreference call together as one -Command argument, and -NonInteractive stops
    /// PowerShell from waiting on a prompt that nobody would answer.
    /// </summary>
    internal const string DefenderEnableArguments = "-NoProfile -NonInteractive -Command \"Set-MpPreference -DisableRealtimeMonitoring $false\"";

    public string Id => "security-sweep";

    public string Name => "Security Sweep";

    public ToolCategory Category { get; } = ToolCategory.Security;

    public string Description { get; } = "Checks that the things protecting this computer are actually switched on: "
        + "antivirus, the firewall, and the warnings Windows shows before running something risky. "
        + "Offers to switch back on anything that is off.";

    public RiskLevel RiskLevel { get; } = RiskLevel.Medium;

    public bool IncludeInTuneUp => false;

    /// <summary>
    /// False to match UndoAsync, which always returns a blocked result.
    /// </summary>
    public bool SupportsUndo => false;

    public bool IsAvailable(out string? unavailableReason)
    {
        // Elevation is the only gate. The out value is null whenever the module is available.
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "Security Sweep needs to run as administrator to read protection settings.";
            return false;
        }
        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var findings = new List<Finding>();
        var changes = new List<PlannedChange>();
        var warnings = new List<string>();

        context.Report(Id, "Checking what is guarding this computer", 15);

        // The antivirus state is read once here and reused by the three protection findings and by
        // tellsACleanStory, so they all judge from the same snapshot.
        var antivirus = AntivirusStatus.Read(context.Logger, Id);
        var owner = AntivirusStatus.WhoIsProtecting(antivirus);
        var notWorking = AntivirusStatus.ExplainThirdPartyNotWorking(antivirus);

        // In the fallback arms, "None registered" with Problem is reported only when the product
        // list was readable and empty. An unreadable list gives "Could not tell" with Info
        // instead. The Detail fallback names the WMI source class when there is no explanation.
        findings.Add(new Finding
        {
            Group = "Protection",
            Label = "Antivirus in charge",
            Value = owner switch
            {
                ProtectionOwner.ThirdParty => antivirus.ActiveThirdParty!.Name,
                ProtectionOwner.Defender => "Windows Defender",
                ProtectionOwner.Nobody => "None switched on",
                _ => antivirus.Readable && antivirus.Products.Count == 0 ? "None registered" : "Could not tell",
            },
            Severity = owner switch
            {
                ProtectionOwner.ThirdParty or ProtectionOwner.Defender => FindingSeverity.Good,
                ProtectionOwner.Nobody => FindingSeverity.Problem,
                _ => antivirus.Readable && antivirus.Products.Count == 0 ? FindingSeverity.Problem : FindingSeverity.Info,
            },
            Detail = owner switch
            {
                ProtectionOwner.ThirdParty => "A third-party antivirus is running, so Windows Defender steps back on purpose. That is normal and not a problem.",
                ProtectionOwner.Nobody => notWorking ?? "Windows Defender is switched off and no other antivirus is installed.",
                _ => notWorking ?? "root\\SecurityCenter2 AntiVirusProduct",
            },
        });

        context.Report(Id, "Checking Windows Defender", 30);

        // QueryFirst can return null. Every derived value is then null, and normalMode ends up
        // false because string.Equals with a null side is false.
        var defenderStatus = CimQuery.QueryFirst("SELECT * FROM MSFT_MpComputerStatus", context.Logger, Id,
            "root\\Microsoft\\Windows\\Defender");
        bool? realTime = defenderStatus is null ? null : CimQuery.GetBool(defenderStatus, "RealTimeProtectionEnabled");
        bool? tamperProtection = defenderStatus is null ? null : CimQuery.GetBool(defenderStatus, "IsTamperProtected");
        string? amRunningMode = defenderStatus is null ? null : CimQuery.GetString(defenderStatus, "AMRunningMode");
        bool normalMode = string.Equals(amRunningMode, "Normal", StringComparison.OrdinalIgnoreCase);

        // "Off" on a machine that also has another antivirus is normal - Defender hands over - and must not be reported as a problem.
        bool tellsACleanStory = realTime == false && !antivirus.ThirdPartyInCharge && (antivirus.ThirdParty.Count == 0 || normalMode);

        // Detail checks its cases in order: a third party handling protection, then the
        // explanation from AntivirusStatus if Defender is off and a fix is not being offered, and
        // otherwise the name of the WMI property as the source.
        findings.Add(new Finding
        {
            Group = "Protection",
            Label = "Live protection",
            Value = realTime switch { true => "On", false => "Off", null => "Could not check" },
            Severity = realTime switch
            {
                true => FindingSeverity.Good,
                false when antivirus.ThirdPartyInCharge => FindingSeverity.Info,
                false => FindingSeverity.Problem,
                null => FindingSeverity.Info,
            },
            Detail = antivirus.ThirdPartyInCharge && realTime == false
                ? "Off because another antivirus is handling it."
                : realTime == false && !tellsACleanStory && notWorking is not null
                    ? notWorking
                    : "MSFT_MpComputerStatus RealTimeProtectionEnabled",
        });

        // The antivirus name is passed only when a third party is in charge. The ! relies on
        // ActiveThirdParty being set whenever ThirdPartyInCharge is true.
        var (tamperSeverity, tamperDetail) = DescribeTamper(tamperProtection,
            antivirus.ThirdPartyInCharge ? antivirus.ActiveThirdParty!.Name : null);
        findings.Add(new Finding
        {
            Group = "Protection",
            Label = "Tamper protection",
            Value = tamperProtection switch { true => "On", false => "Off", null => "Could not check" },
            Severity = tamperSeverity,
            Detail = tamperDetail,
        });

        // Example: real-time protection is off, no third party is in charge, one third-party
        // product is registered and AMRunningMode is "Normal", so a fix is offered. With
        // AMRunningMode "Passive" in the same case, nothing is offered. A null realTime never
        // offers a fix.
        if (tellsACleanStory)
        {
            // This is selected by default and marked not reversible, which agrees with the module
            // having no undo.
            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.ProcessCommand,
                Description = "Turn Windows Defender live protection back on. Nothing else is guarding this "
                            + "computer at the moment, so this is worth doing now.",
                Target = "Set-MpPreference -DisableRealtimeMonitoring $false",
                IsReversible = false,
                Selected = true,
                State = new SecurityFix(Fix.DefenderRealtime, "Defender real-time protection"),
            });
        }

        context.Report(Id, "Checking the firewall", 45);

        var firewall = FirewallStatus.Read(context.Logger, Id);
        // When another firewall is active, this finding is added and the check at 184 then stops
        // any firewall profile from being offered a fix.
        if (firewall.ActiveProduct is not null)
        {
            findings.Add(new Finding
            {
                Group = "Firewall",
                Label = "Firewall in charge",
                Value = firewall.ActiveProduct.Name,
                Severity = FindingSeverity.Good,
                Detail = "Another firewall is handling this, so Windows Firewall may be off on purpose. That is normal.",
            });
        }

        var profiles = CimQuery.Query("SELECT Name, Enabled FROM MSFT_NetFirewallProfile",
            context.Logger, Id, "root\\StandardCimv2");

        var computerSystem = CimQuery.QueryFirst("SELECT PartOfDomain FROM Win32_ComputerSystem",
            context.Logger, Id, "root\\cimv2");
        // Null when the query fails. ClassifyProfile receives null in that case rather than a
        // guess.
        bool? domainJoined = computerSystem is null ? null : CimQuery.GetBool(computerSystem, "PartOfDomain");

        foreach (var profile in profiles)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string name = CimQuery.GetString(profile, "Name") ?? "Unknown";
            // Enabled is read as an integer: 0 is off, 1 is on, and null or any other value shows
            // as "Could not check".
            int? enabled = CimQuery.GetInt32(profile, "Enabled");

            var (severity, detail) = FirewallStatus.ClassifyProfile(
                FirewallStatus.ProfileKey(name), enabled, firewall.ActiveProduct?.Name, domainJoined);

            findings.Add(new Finding
            {
                Group = "Firewall",
                Label = FriendlyProfile(name),
                Value = enabled switch { 0 => "Off", 1 => "On", _ => "Could not check" },
                Severity = severity,
                Detail = detail ?? $"MSFT_NetFirewallProfile {name}",
            });

            // A fix is offered only for a profile that explicitly reports 0 while no other
            // firewall is active. It is pre-selected only when ClassifyProfile rated it Problem.
            // Otherwise it is listed unselected, and ExecuteAsync skips it unless someone ticks
            // it.
            if (enabled == 0 && firewall.ActiveProduct is null)
            {
                bool wouldMatter = severity == FindingSeverity.Problem;
                // State stores the netsh name, so "Public" becomes "publicprofile". ExecuteAsync
                // passes that name back through NetshProfile, which maps it to itself, and through
                // NetworksPhrase.
                changes.Add(new PlannedChange
                {
                    Kind = ChangeKind.ProcessCommand,
                    Description = wouldMatter
                        ? $"Turn the firewall back on for {NetworksPhrase(NetshProfile(name))}. This is the setting that stops other computers reaching this one uninvited."
                        : $"Turn the firewall back on for {NetworksPhrase(NetshProfile(name))}. This computer is not on a work domain, so this only matters if it joins one. On is the Windows default.",
                    Target = $"netsh advfirewall set {NetshProfile(name)} state on",
                    IsReversible = false,
                    Selected = wouldMatter,
                    State = new SecurityFix(Fix.FirewallProfile, NetshProfile(name)),
                });
            }
        }

        // An empty result gives no profile findings at all, so this warning is the only sign that
        // the firewall went unchecked.
        if (profiles.Count == 0)
        {
            warnings.Add("The firewall settings could not be read on this computer.");
        }

        context.Report(Id, "Checking Windows settings", 65);

        // UAC. Reported, never switched on from here: the reason it is usually switched off is that it
        // either asks about things it should not have to ask about or makes the machine too slow to use,
        // and turning it back on quietly breaks whichever.
        int? enableLua = ReadDword(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA");
        // ReadDword gives null for a missing key or value, a value that is not a DWORD, or any
        // exception. Null lands in the "Could not check" arms below.
        int? promptBehavior = ReadDword(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin");
        // EnableLUA 0 is Problem. EnableLUA 1 with ConsentPromptBehaviorAdmin 0 is Warning because
        // the prompt never appears. Any other prompt value, including a missing one, counts as
        // Good.
        findings.Add(new Finding
        {
            Group = "Windows settings",
            Label = "Administrator prompts",
            Value = enableLua switch
            {
                0 => "Switched off completely",
                1 => promptBehavior == 0 ? "On, but never asks" : "On",
                _ => "Could not check",
            },
            Severity = enableLua switch
            {
                0 => FindingSeverity.Problem,
                1 when promptBehavior == 0 => FindingSeverity.Warning,
                1 => FindingSeverity.Good,
                _ => FindingSeverity.Info,
            },
            Detail = "EnableLUA and ConsentPromptBehaviorAdmin. Brightfix reports this "
                   + "and never changes it: turning it back on needs a restart and is a decision for whoever "
                   + "looks after this computer.",
        });

        // SmartScreen. Reported only, for the same reason, and because where it lives has moved between
        // versions of Windows.
        string? smartScreen = ReadString(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled");
        // The policy value wins in the display: 0 shows as off by policy, and any other value
        // present shows as on by policy. Only when there is no policy value does the Explorer
        // string appear as stored, or "Windows default" if that is missing too.
        int? smartScreenPolicy = ReadDword(@"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen");
        // Severity is Warning if either source says off. An Explorer value of "Off" (any case)
        // still warns even when the policy value reads as on.
        findings.Add(new Finding
        {
            Group = "Windows settings",
            Label = "Warnings before running downloads",
            Value = smartScreenPolicy == 0 ? "Off by policy"
                  : smartScreenPolicy is not null ? "On by policy"
                  : smartScreen ?? "Windows default",
            Severity = smartScreenPolicy == 0 || string.Equals(smartScreen, "Off", StringComparison.OrdinalIgnoreCase)
                ? FindingSeverity.Warning : FindingSeverity.Info,
            Detail = "SmartScreen. Reported only. Where this lives moves between Windows versions, so "
                   + "changing it blind is how a tool breaks a managed machine.",
        });

        // Remote Desktop lets somebody sit at this computer from anywhere, which is the whole point of it,
        // but whether it should be allowed is something only the person looking after the machine can say.
        int? remoteDesktop = ReadDword(@"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections");
        // Only an explicit 0 is Warning. A value of 1, any other value, or one that could not be
        // read rates Good, even though a read failure shows "Could not check".
        findings.Add(new Finding
        {
            Group = "Windows settings",
            Label = "Remote Desktop",
            Value = remoteDesktop switch { 0 => "Allowed in", 1 => "Not allowed in", _ => "Could not check" },
            Severity = remoteDesktop == 0 ? FindingSeverity.Warning : FindingSeverity.Good,
            Detail = remoteDesktop == 0
                ? "Someone can connect to this computer's desktop over the network. That is fine if it was set "
                + "up on purpose, and worth a question if it was not."
                : "fDenyTSConnections",
        });

        // BitLocker. Reported only: turning it on here would hand out recovery keys with nowhere safe to
        // put them, and a drive nobody has a key for is not protecting anything, it is a future help desk
        // call. ProtectionStatus 1 means the drive is encrypted and the key is protected.
        var bitLocker = CimQuery.QueryFirst(
            $"SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter='{SystemDriveLetter()}'",
            context.Logger, Id, "root\\CIMV2\\Security\\MicrosoftVolumeEncryption");
        // The query filters on a drive letter such as "C:" from SystemDriveLetter. A failed query
        // or a missing volume gives null, which shows as "Not available" with Info.
        int? protectionStatus = bitLocker is null ? null : CimQuery.GetInt32(bitLocker, "ProtectionStatus");
        findings.Add(new Finding
        {
            Group = "Windows settings",
            Label = "Main drive encrypted",
            Value = protectionStatus switch { 1 => "Yes", 0 => "No", 2 => "Unknown", _ => "Not available" },
            Severity = protectionStatus switch
            {
                1 => FindingSeverity.Good,
                0 => FindingSeverity.Warning,
                _ => FindingSeverity.Info,
            },
            Detail = protectionStatus == 0 ? "Anyone who takes the drive out can read everything on it." : "BitLocker, Win32_EncryptableVolume ProtectionStatus",
        });

        context.Report(Id, "Checking how services start", 85);
        // Adds exactly one finding, whatever the number of services it matches.
        AddUnquotedServiceFindings(findings, context, cancellationToken);

        context.Report(Id, "Done", 100);
        // Everything above runs synchronously, so this await finishes at once.
        await Task.CompletedTask;

        // The summary uses these counts only when no change was proposed. Example: zero changes,
        // one Problem and two Warnings gives "1 thing needs a look, and none of them can be fixed
        // from here."
        int problems = findings.Count(f => f.Severity == FindingSeverity.Problem);
        int worth = findings.Count(f => f.Severity == FindingSeverity.Warning);

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = changes.Count > 0
                ? $"Found {changes.Count} protection{(changes.Count == 1 ? "" : "s")} switched off."
                : problems > 0
                    ? $"{problems} thing{(problems == 1 ? " needs" : "s need")} a look, and none of them can be fixed from here."
                    : worth > 0
                        ? $"Nothing is switched off, but {worth} thing{(worth == 1 ? " is" : "s are")} worth a look."
                        : "Everything this checks is switched on.",
            Findings = findings,
            Changes = changes,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// An unquoted service path with a space in it lets another program of the right name get run in
    /// its place. That is an argument with whoever made the software, not a setting this can change
    /// from here, so it is reported and nothing else.
    /// </summary>
    private void AddUnquotedServiceFindings(List<Finding> findings, ModuleContext context, CancellationToken cancellationToken)
    {
        // For example C:\Windows. Services under this folder are left out of the list.
        string systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var casesWithASpace = new List<string>();

        foreach (var service in CimQuery.Query("SELECT Name, DisplayName, PathName FROM Win32_Service", context.Logger, Id))
        {
            cancellationToken.ThrowIfCancellationRequested();

            string? path = CimQuery.GetString(service, "PathName");
            // HasUnquotedPathWithSpace returns false for a null or blank path, so
            // IsUnderSystemRoot only ever receives a non-null path.
            if (!HasUnquotedPathWithSpace(path) || IsUnderSystemRoot(path!, systemRoot))
            {
                continue;
            }

            // The display name falls back to the service name, followed by two spaces and the raw
            // path in brackets.
            casesWithASpace.Add((CimQuery.GetString(service, "DisplayName") ?? CimQuery.GetString(service, "Name")) + $"  ({path})");
        }

        // Only the first ten cases are listed. Example: 13 cases give ten lines followed by "...
        // and 3 more".
        findings.Add(new Finding
        {
            Group = "How programs start",
            Label = "Services that could be hijacked",
            Value = casesWithASpace.Count == 0 ? "None found" : casesWithASpace.Count.ToString(),
            Severity = casesWithASpace.Count == 0 ? FindingSeverity.Good : FindingSeverity.Warning,
            Detail = casesWithASpace.Count == 0
                ? "Checked every installed service for an unquoted path containing a space."
                : "These services have a space in their path and no quotes around it, so Windows tries each part "
                  + "of the path in turn when starting them. Someone who can write to the wrong folder can get "
                  + "their own program run instead. Report it to whoever makes the software, it is their bug "
                  + "to fix." + Environment.NewLine + string.Join(Environment.NewLine, casesWithASpace.Take(10))
                  + (casesWithASpace.Count > 10 ? $"{Environment.NewLine}... and {casesWithASpace.Count - 10} more" : ""),
        });
    }

    /// <summary>
    /// The path is trimmed, then cut just after the first ".exe" (any case). Example: C:\Program
    /// Files\App\svc.exe -k run cuts to C:\Program Files\App\svc.exe, which has a space, so the
    /// result is true. A quoted path, a blank one, or one with no ".exe" returns false.
    /// </summary>
    internal static bool HasUnquotedPathWithSpace(string? pathName)
    {
        if (string.IsNullOrWhiteSpace(pathName))
        {
            return false;
        }
        string c = pathName.Trim();
        if (c.StartsWith('"'))
        {
            return false;
        }
        // Only the part up to and including the program name counts, so spaces in arguments after
        // the program are not mistaken for part of the program name.
        int exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe < 0)
        {
            return false;
        }
        string program = c[..(exe + ".exe".Length)];
        return program.Contains(' ');
    }

    /// <summary>
    /// Leading quotes are stripped so that quoted and unquoted paths compare alike. The check is a
    /// case-insensitive prefix match, so "C:\Windows\system32\svchost.exe -k" matches the root
    /// "C:\Windows".
    /// </summary>
    internal static bool IsUnderSystemRoot(string pathName, string systemRoot)
    {
        if (string.IsNullOrWhiteSpace(pathName) || string.IsNullOrWhiteSpace(systemRoot))
        {
            return false;
        }
        return pathName.TrimStart('"').StartsWith(systemRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads from HKLM. A DWORD arrives as a boxed int, so strings and QWORDs fail the as-cast and
    /// give null, the same as a missing key or value.
    /// </summary>
    private static int? ReadDword(string subKey, string valueName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            return key?.GetValue(valueName) as int?;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Three cases: tamper protection on is Good. Off while a named antivirus is in charge is Info.
    /// Otherwise off is Warning, and unknown (null) is Info, both with the generic text.
    /// </summary>
    internal static (FindingSeverity Severity, string Detail) DescribeTamper(bool? tamper, string? antivirusInCharge)
    {
        if (tamper is true)
        {
            return (FindingSeverity.Good, "Stops other software switching your antivirus off behind your back.");
        }
        if (tamper is false && antivirusInCharge is not null)
        {
            return (FindingSeverity.Info,
                $"Not in use while {antivirusInCharge} is the antivirus in charge. Tamper protection is "
                + "part of Windows Defender, which steps back when another antivirus is running.");
        }
        return (tamper is false ? FindingSeverity.Warning : FindingSeverity.Info,
                "Stops other software switching your antivirus off behind your back.");
    }

    /// <summary>
    /// Example: "C:\Windows" has the root "C:\", which trims to "C:". Null falls back to "C:".
    /// </summary>
    private static string SystemDriveLetter() =>
        Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))?.TrimEnd('\\') ?? "C:";

    /// <summary>
    /// Matching ignores case, and an unrecognised name is shown as it is.
    /// </summary>
    private static string FriendlyProfile(string name) => name.ToLowerInvariant() switch
    {
        "domain" => "Work network",
        "private" => "Home network",
        "public" => "Public network",
        _ => name,
    };

    /// <summary>
    /// Builds the netsh arguments without the exe path. Both a raw name like "Private" and an
    /// already mapped "privateprofile" give the same arguments.
    /// </summary>
    internal static string FirewallEnableArguments(string profile) => $"advfirewall set {NetshProfile(profile)} state on";

    /// <summary>
    /// Accepts both the CIM profile name and the netsh name. Any other string maps to allprofiles.
    /// </summary>
    internal static string NetshProfile(string name) => name.ToLowerInvariant() switch
    {
        "domain" or "domainprofile" => "domainprofile",
        "private" or "privateprofile" => "privateprofile",
        "public" or "publicprofile" => "publicprofile",
        _ => "allprofiles",
    };

    /// <summary>
    /// Expects NetshProfile output. A raw name like "Public" would fall through to "all networks".
    /// </summary>
    internal static string NetworksPhrase(string netshProfile) => netshProfile switch
    {
        "domainprofile" => "work networks",
        "privateprofile" => "home networks",
        "publicprofile" => "public networks",
        _ => "all networks",
    };

    /// <summary>
    /// Same pattern as ReadDword, for values that come back as strings. Any other type, a missing
    /// value or an exception gives null.
    /// </summary>
    private static string? ReadString(string subKey, string valueName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            return key?.GetValue(valueName) as string;
        }
        catch
        {
            return null;
        }
    }

    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis,
        CancellationToken cancellationToken)
    {
        // Unselected changes and changes without a SecurityFix state are ignored, so the skipped
        // count below counts only these.
        var selected = analysis.Changes.Where(c => c.Selected && c.State is SecurityFix).ToList();
        var warnings = new List<string>();
        var errors = new List<string>();
        var done = new List<string>();

        if (selected.Count == 0)
        {
            return new ExecutionResult { ModuleId = Id, Succeeded = true, Summary = "Nothing was selected, so nothing was changed." };
        }

        for (int i = 0; i < selected.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var change = selected[i];
            var fix = (SecurityFix)change.State!;
            // Progress is spread up to 90 across the fixes. Example: three fixes report 30, 60 and
            // 90, and the final report sets 100.
            double percent = (i + 1) * 90.0 / selected.Count;

            switch (fix.Kind)
            {
                case Fix.FirewallProfile:
                {
                    context.Report(Id, "Turning the firewall back on", percent);
                    // netsh is run from the System folder by full path, and success is taken from
                    // the run result.
                    var result = await ProcessRunner.RunAsync(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"),
                        FirewallEnableArguments(fix.Detail), context.Logger, Id,
                        timeout: TimeSpan.FromMinutes(2), cancellationToken: cancellationToken).ConfigureAwait(false);

                    if (result.Succeeded)
                    {
                        done.Add($"Turned the firewall on for {NetworksPhrase(fix.Detail)}.");
                    }
                    else
                    {
                        errors.Add($"The firewall could not be turned on for {NetworksPhrase(fix.Detail)}.");
                    }
                    break;
                }

                case Fix.DefenderRealtime:
                {
                    context.Report(Id, "Turning live protection back on", percent);
                    // PowerShell is run by full path under the System folder, with a longer
                    // timeout than netsh. Its own exit result is used only for logging.
                    var result = await ProcessRunner.RunAsync(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                            @"WindowsPowerShell\v1.0\powershell.exe"),
                        DefenderEnableArguments, context.Logger, Id,
                        timeout: TimeSpan.FromMinutes(3), cancellationToken: cancellationToken).ConfigureAwait(false);

                    // Re-read rather than trusting the exit code: Set-MpPreference can return zero while
                    // another antivirus is stopping it, and "we tried" is not what this tool reports.
                    var status = CimQuery.QueryFirst("SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus",
                        context.Logger, Id, "root\\Microsoft\\Windows\\Defender");
                    bool? on = status is null ? null : CimQuery.GetBool(status, "RealTimeProtectionEnabled");

                    // A failed re-query (null) counts as a failure, the same as reading false.
                    if (on == true)
                    {
                        done.Add("Live protection is on again.");
                    }
                    else
                    {
                        errors.Add("Live protection could not be turned on. Something on this computer is holding "
                                   + "it off, often a policy or a leftover antivirus. Open Windows Security "
                                   + "and turn it on there to see what it says.");
                        // The exit code and output go only to the log. The user sees the error
                        // text added above.
                        context.Logger.Warning("Defender real-time protection stayed off", Id,
                            $"exit {result.ExitCode}: {result.CombinedOutput}");
                    }
                    break;
                }
            }
        }

        context.Report(Id, "Done", 100);

        // Succeeded needs no errors at all. A fix that failed counts as skipped, because
        // ChangesSkipped is the selected count minus the successes.
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = done.Count == 0 ? "Nothing was changed." : string.Join(" ", done),
            ChangesApplied = done.Count,
            ChangesSkipped = selected.Count - done.Count,
            Warnings = warnings,
            Errors = errors,
        };
    }

    /// <summary>
    /// The token is never read. Every call returns the same blocked result.
    /// </summary>
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        return Task.FromResult(ExecutionResult.Blocked(Id,
            "Security Sweep has no undo, on purpose. Everything it does switches a protection on, so undoing "
            + "it would mean switching one off, and this toolkit does not do that. Use Windows Security or "
            + "Windows Firewall settings if you need to."));
    }

    /// <summary>
    /// Detail holds the netsh profile name for firewall fixes, which ExecuteAsync feeds to
    /// FirewallEnableArguments and NetworksPhrase, and a display label for the Defender fix.
    /// </summary>
    private sealed record SecurityFix(Fix Kind, string Detail);
    /// <summary>
    /// The switch in ExecuteAsync has a case for each of these two kinds.
    /// </summary>
    private enum Fix { FirewallProfile, DefenderRealtime }
}
