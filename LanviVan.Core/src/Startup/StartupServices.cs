// LanviVan — StartupServices.cs
// Which services started with Windows could be offered to start by hand instead.

using System.Diagnostics.CodeAnalysis;
using LanviVan.Core.DeepStartup;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Startup;

/// <summary>
/// Which Windows services logon starts, and which of them could be offered to start by hand.
/// A service lives in HKLM\SYSTEM\CurrentControlSet\Services, its start type is a number,
/// and its program is inside ImagePath.
///
/// What is offered is a service that starts automatically with Windows — and not a
/// Microsoft file, not under Windows, not a launch-protected process, not part of
/// security, not one other services depend on, and not one of a kind that is never
/// suggested. It is offered to Manual rather than Disabled, so a program that needs it
/// can still start it.
/// </summary>
public static class StartupServices
{
    /// <summary>
    /// The services Windows keeps running, so they are never offered: Defender, security
    /// centre and firewall, Windows Update and installers, indexing, logging, RPC and DCOM,
    /// and the machine's own plumbing.
    /// </summary>
    public static readonly IReadOnlySet<string> AlwaysKept = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // Defender
        "WinDefend", "WdNisSvc", "Sense", "MDCoreSvc",
        // Security centre and firewall
        "SecurityHealthService", "wscsvc", "SgrmBroker", "webthreatdefsvc", "webthreatdefusersvc",
        "MpsSvc", "BFE", "mpssvc",
        // Windows Update
        "wuauserv", "UsoSvc", "WaaSMedicSvc", "BITS", "DoSvc", "TrustedInstaller",
        "msiserver", "InstallService",
        // Indexing
        "WSearch",
        // Logging
        "EventLog",
        // RPC and DCOM
        "RpcSs", "RpcEptMapper", "DcomLaunch", "BrokerInfrastructure",
        // The machine's own plumbing
        "Winmgmt", "CryptSvc", "Schedule", "ProfSvc", "SENS", "Power", "PlugPlay", "LSM",
        "SamSs", "VaultSvc", "Dhcp", "Dnscache", "NlaSvc", "netprofm",
        "LanmanWorkstation", "LanmanServer", "W32Time",
        "AppXSvc", "ClipSVC", "gpsvc",
        "Audiosrv", "AudioEndpointBuilder", "Themes",
        "Spooler",
        "CoreMessagingRegistrar", "SystemEventsBroker", "TimeBrokerSvc", "StateRepository",
        "UserManager"
    };

    /// <summary>A process that runs one service.</summary>
    private const int OwnProcess = 0x010;

    /// <summary>A process that hosts several services.</summary>
    private const int ShareProcess = 0x020;

    /// <summary>The per-user service bits: such an entry is not a program service.</summary>
    private const int UserServiceFlags = 0x0C0;

    /// <summary>The low four bits: the driver kinds.</summary>
    private const int DriverMask = 0x00F;

    /// <summary>StartType: begins with the system.</summary>
    public const int AutoStart = 2;

    /// <summary>StartType: begins when something asks for it.</summary>
    public const int DemandStart = 3;

    /// <summary>StartType: turned off in the registry.</summary>
    public const int Disabled = 4;

    // Words that mark a kind of service that is never suggested.
    internal static readonly IReadOnlyList<string> NeverKindWords =
    [
        "secur", "antivir", "anti-vir", "malware", "firewall", "defend", "protect", "threat", "endpoint",
        "encrypt", "bitlocker", "vpn", "tunnel", "wireguard", "remote",
        "intune", "mdm", "device manag", "management",
        "backup", "back up", "sync", "cloud", "onedrive",
        "passw", "vault", "credential", "keychain",
        "accessib", "narrator", "magnif", "screen reader", "braille", "speech",
        "driver", "device", "audio", "sound", "bluetooth", "touchpad", "trackpad", "mouse", "keyboard",
        "stylus", "tablet", "display", "graphic", "print", "scan", "camera",
        "wifi", "wi-fi", "wireless", "wlan", "network", "ethernet", "smart card", "smartcard",
        "fingerprint", "biometric", "hardware", "chipset", "thunderbolt", "usb",
        "battery", "power", "thermal", "dock", "firmware", "license", "licensing"
    ];

    /// <summary>
    /// Selects the services that are offered or locked protected, in the order given, each judged.
    /// </summary>
    public static IReadOnlyList<StartupService> Select(
        IEnumerable<ServiceRecord> records,
        StartupSystem system, StartupFacts facts)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(facts);
        // Services that are neither offered nor locked protected are dropped, and the input order
        // is kept. The list is built once, so each record is judged a single time.
        return records.Select(r => Judge(r, system, facts))
            .Where(s => s.IsOffered || s.IsLockedProtected)
            .ToList();
    }

    /// <summary>The verdict on one service, whether it is offered or not.</summary>
    public static StartupService Judge(
        ServiceRecord record, StartupSystem system, StartupFacts facts)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(facts);
        // The verdict is always worked out for a move to Manual. CanWrite is the place that checks
        // other targets.
        var (exclusion, imagePath, signature) = Check(record, system, facts, ServiceStartChoice.Manual);

        // A slow-start note is looked up by service name first, then by display name.
        SlowStartNote? slow = null;
        // Both lookups use the dictionary's own comparer, and a note under the service name wins
        // over one under the display name.
        if (facts.SlowServices.TryGetValue(record.Name, out var forName))
        {
            slow = forName;
        }
        else if (facts.SlowServices.TryGetValue(record.DisplayName, out var forDisplayName))
        {
            slow = forDisplayName;
        }

        return new StartupService
        {
            Record = record, ImagePath = imagePath, Signature = signature,
            Exclusion = exclusion, SlowNote = slow
        };
    }

    /// <summary>
    /// Whether a fresh read of the service still allows writing the given start type.
    /// </summary>
    public static bool CanWrite(
        ServiceRecord fresh, StartupSystem system, StartupFacts facts,
        ServiceStartChoice target, out ServiceExclusion why)
    {
        ArgumentNullException.ThrowIfNull(fresh);
        // The path and signature from Check are thrown away. Only the exclusion is needed to allow
        // or refuse the write.
        why = Check(fresh, system, facts, target).Item1;
        return why == ServiceExclusion.None;
    }

    /// <summary>
    /// Each test returns as soon as it matches, so a service carries only the first reason that
    /// applies. The order is fixed: the name list, the kind of service, the start type, the program
    /// path, the Windows folder, the signature, launch protection, security products, and last the
    /// checks that apply only to Manual.
    /// </summary>
    private static (ServiceExclusion Exclusion, string? ImagePath, SignatureInfo Signature) Check(
        ServiceRecord record, StartupSystem system, StartupFacts facts,
        ServiceStartChoice target)
    {
        var unsigned = SignatureInfo.Unsigned;
        if (AlwaysKept.Contains(record.Name))
            return (ServiceExclusion.AlwaysKept, null, unsigned);

        // Drivers and per-user service templates are not program services.
        if ((record.ServiceType & (OwnProcess | ShareProcess)) == 0
            || (record.ServiceType & DriverMask) != 0
            || (record.ServiceType & UserServiceFlags) != 0)
            return (ServiceExclusion.NotAProgramService, null, unsigned);

        // Only a service the target would actually change is judged.
        var wanted = target == ServiceStartChoice.Manual ? AutoStart : DemandStart;
        // A Manual target wants an Automatic service, and any other target wants a Manual one. A
        // delayed-start service still reads as AutoStart here, so it is judged like any other
        // automatic service.
        if (record.StartType != wanted)
            return (ServiceExclusion.NotAutomatic, null, unsigned);

        var declared = record.BinaryPath is null
            ? null : AutorunCommand.NormalizePath(record.BinaryPath, system.WindowsDirectory);
        // If the path cannot be resolved to a program, the service is excluded. Nothing is offered
        // that cannot be checked against its file.
        var imagePath = system.ProgramOf(declared, null);
        if (imagePath is null) return (ServiceExclusion.UnknownProgram, null, unsigned);

        if (system.IsUnderWindows(imagePath))
            return (ServiceExclusion.WindowsFolder, imagePath, unsigned);

        // The signature is read only after the Windows-folder test has passed, so services under
        // Windows never need a signature lookup.
        var signature = system.Signature(imagePath);
        // Microsoft's own program is never suggested.
        if (signature.IsMicrosoft)
            return (ServiceExclusion.MicrosoftSigned, imagePath, signature);

        if (record.LaunchProtected != 0)
            return (ServiceExclusion.LaunchProtected, imagePath, signature);

        if (system.IsUnderSecurityProduct(imagePath))
            return (ServiceExclusion.SecurityProduct, imagePath, signature);

        // The never-suggest list.
        if (ProtectedStartupItems.IsProtected(imagePath))
            return (ServiceExclusion.SecurityProduct, imagePath, signature);

        // Asking to put a service back to Automatic stops here. The dependency, word and advisor
        // checks only hold back moves toward Manual, so a service that passed the earlier checks
        // can always be restored.
        if (target == ServiceStartChoice.Automatic)
            return (ServiceExclusion.None, imagePath, signature);

        // Other services depend on this one.
        if (record.Dependents.Count > 0)
            return (ServiceExclusion.Dependency, imagePath, signature);

        if (IsNeverKind(record, signature))
            return (ServiceExclusion.NeverSuggestedKind, imagePath, signature);

        // The same program judged as a startup entry: a keep-on verdict keeps the service too.
        {
            // The service is dressed up as an enabled machine Run entry so the startup advisor can
            // reuse its publisher and file rules. The key path and value name are simply the
            // service name, so they never match a real Run key.
            var advice = StartupAdvisor.Advise(new StartupEntry
            {
                Name = record.Name,
                Command = record.BinaryPath ?? imagePath,
                Location = StartupLocation.MachineRun64,
                Enabled = true,
                ImagePath = imagePath, Signature = signature,
                ApprovedKeyPath = record.Name,
                ApprovedValueName = record.Name
            }, facts);
            // Only a keep-on verdict matters here. Any other advice from the advisor leaves the
            // service offered.
            if (advice.IsKeepOn)
                return (ServiceExclusion.NeverSuggestedKind, imagePath, signature);
        }

        return (ServiceExclusion.None, imagePath, signature);
    }

    /// <summary>
    /// Matched against the service's own words and the signer of the program it runs.
    /// </summary>
    internal static bool IsNeverKind(ServiceRecord record, SignatureInfo signature)
    {
        // The " | " separator stops a word from being formed across the joined fields. An unsigned
        // program adds an empty signer field, so only the service's own names can match.
        var text = string.Join(" | ", record.DisplayName, record.Name,
            signature.IsSigned ? signature.FriendlyName : string.Empty);
        return HasNeverKindWord(text);
    }

    /// <summary>
    /// This is a substring match with ordinal case folding. For example, "sync" matches
    /// "Synchronizer" and "usb" matches "USBHub"; short stems such as "scan" and "dock" therefore
    /// catch a wide range of names.
    /// </summary>
    internal static bool HasNeverKindWord(string text) =>
        NeverKindWords.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// What the StartType number is, restated in plain English for the line.
    /// </summary>
    public static string StartWords(ServiceRecord record) => record.StartType switch
    {
        AutoStart when record.DelayedAutoStart => "Starts automatically, a little after Windows starts",
        AutoStart => "Starts automatically with Windows",
        DemandStart => "Manual: starts when a program needs it",
        Disabled => "Turned off",
        // Boot and System both begin with Windows.
        _ => "Starts with Windows (system)"
    };
}

/// <summary>
/// A rule about a startup program: which publishers and files it matches, and its verdict.
/// </summary>
internal sealed record StartupRule(
    string Id, StartupVerdict Verdict, string[] Publishers, string[] Files,
    string? Reason, string? Source)
{
    public string[] ValueNames { get; init; } = [];

    public string? ValueNamePrefix { get; init; }

    public string? Detail { get; init; }

    public OtherUpdater? OnlyIf { get; init; }
}

/// <summary>Another updater whose presence a rule can depend on.</summary>
internal sealed record OtherUpdater(string? ScheduledTask, string? Service, string? Description);
