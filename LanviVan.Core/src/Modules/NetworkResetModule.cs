using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using LanviVan.Core.Technician;
using Microsoft.Win32;

namespace LanviVan.Core.Modules;

/// <summary>
/// The standard fixes for an internet connection that has stopped working: clear the remembered
/// website addresses, ask the router for a new address, and reset the network settings Windows
/// keeps, the last two needing a restart.
/// </summary>
/// <remarks>
/// It first looks at how the PC connects (adapters, addresses, DNS servers and proxies) so the
/// fixes come with what was found. A proxy is only explained here; Browser Hijack Check is where
/// one that was set behind the user's back is switched off.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class NetworkResetModule : IToolModule
{
    /// <summary>The signed-in user's own proxy settings (WinINET), which browsers follow.</summary>
    /// <param name="Enabled">Whether the proxy server is switched on.</param>
    /// <param name="Server">The proxy server written down, whether or not it is switched on.</param>
    /// <param name="SetupScript">The address of a setup script (AutoConfigURL), which applies whenever it is set.</param>
    public sealed record UserProxy(bool Enabled, string? Server, string? SetupScript);

    /// <summary>The machine's WinHTTP proxy, which Windows Update and other services follow.</summary>
    /// <param name="Server">The proxy server; null when services connect directly.</param>
    /// <param name="Bypass">The addresses that skip the proxy.</param>
    public sealed record WinHttpProxy(string? Server, string? Bypass);

    internal const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    private const string AdaptersGroup = "Connection";
    private const string ProxyGroup = "Proxy";

    private readonly NetworkSystem _system;

    public NetworkResetModule() : this(NetworkSystem.Real) { }

    internal NetworkResetModule(NetworkSystem system) => _system = system;

    public string Id => "repair-network";
    public string Name => "Network Reset";
    public ToolCategory Category => ToolCategory.Repair;
    public string Description =>
        "For an internet connection that has stopped working. Looks at how this PC connects, then offers the standard fixes: " +
        "clearing remembered website addresses, getting a new address from the router, and resetting Windows' network settings.";

    /// <summary>Resetting Winsock removes programs that hooked into the network, such as some VPNs, until they are reinstalled.</summary>
    public RiskLevel RiskLevel => RiskLevel.Medium;
    public bool IncludeInTuneUp => false;

    /// <summary>Windows keeps no copy of the settings it resets, so there is nothing to put back.</summary>
    public bool SupportsUndo => false;

    public bool IsAvailable(out string? unavailableReason)
    {
        // netsh and ipconfig /release change machine settings and need administrator rights.
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "Network Reset needs to run as administrator.";
            return false;
        }
        unavailableReason = null;
        return true;
    }

    /// <summary>The fixes, in the order they are carried out: renewing the address goes last, since it drops the connection for a moment.</summary>
    internal enum NetworkStep { FlushDns, ResetWinsock, ResetTcpIp, ResetWinHttpProxy, RenewAddress }

    public Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        context.Report(Id, "Looking at the network adapters", 20);
        var adapters = _system.ReadAdapters();
        cancellationToken.ThrowIfCancellationRequested();
        context.Report(Id, "Looking at the proxy settings", 60);
        var plan = BuildPlan(adapters, _system.ReadUserProxy(context), _system.ReadWinHttpProxy());
        context.Report(Id, "Done", 100);
        return Task.FromResult(new AnalysisResult
        {
            ModuleId = Id,
            Summary = plan.Summary,
            Findings = plan.Findings,
            Changes = plan.Changes,
            Warnings = plan.Warnings,
        });
    }

    /// <summary>What was found, and the fixes offered for it.</summary>
    internal sealed record NetworkPlan(string Summary, IReadOnlyList<Finding> Findings,
        IReadOnlyList<PlannedChange> Changes, IReadOnlyList<string> Warnings);

    /// <summary>Turns what was read into findings and the fixes to offer.</summary>
    internal static NetworkPlan BuildPlan(IReadOnlyList<NetAdapterInfo> adapters, UserProxy? user, WinHttpProxy? winHttp)
    {
        var findings = new List<Finding>();
        var warnings = new List<string>();
        var connected = adapters.Where(a => a.IsUp && a.IsPhysical).ToList();
        // An adapter with only 169.254 addresses reached the network but the router never answered it.
        var noAddress = connected.Where(a => a.IPv4.Count > 0 && a.IPv4.All(NetworkDetails.IsSelfAssigned)).ToList();

        if (connected.Count == 0)
        {
            findings.Add(new Finding
            {
                Group = AdaptersGroup,
                Label = "Network connection",
                Value = "Not connected",
                Severity = FindingSeverity.Problem,
                Note = "No network cable or Wi-Fi connection is up. Check the cable, or connect to Wi-Fi, before trying the fixes.",
                Detail = string.Join("; ", adapters.Select(a => $"{a.Name} ({a.Description}): {(a.IsUp ? "up" : "down")}{(a.IsPhysical ? "" : ", virtual")}")),
            });
        }

        foreach (var adapter in connected)
        {
            var selfAssigned = noAddress.Contains(adapter);
            findings.Add(new Finding
            {
                Group = AdaptersGroup,
                Label = adapter.Name,
                Value = selfAssigned ? "Connected, but the router gave it no address"
                    : adapter.IPv4.Count > 0 ? "Connected, address " + adapter.IPv4[0]
                    : "Connected",
                Severity = selfAssigned ? FindingSeverity.Problem : FindingSeverity.Good,
                Note = selfAssigned ? "Getting a new address from the router is the fix to try first. Restarting the router helps too." : null,
                Detail = $"{adapter.Description}; IPv4 {Joined(adapter.IPv4)}; DNS servers {Joined(adapter.DnsServers)}",
            });
        }

        if (user is null)
            warnings.Add("Could not read the proxy settings of the person signed in.");
        else if (user.Enabled || user.SetupScript is not null)
        {
            findings.Add(new Finding
            {
                Group = ProxyGroup,
                Label = "Your proxy",
                Value = user.Enabled ? user.Server ?? "On" : "Setup script",
                Severity = FindingSeverity.Warning,
                Note = "Your browsing goes through another server. Fine at work; if you did not set it, Browser Hijack Check can switch it off.",
                Detail = $"Internet Settings ProxyEnable={(user.Enabled ? 1 : 0)}, ProxyServer={user.Server ?? "(none)"}, AutoConfigURL={user.SetupScript ?? "(none)"}",
            });
        }

        if (winHttp is null)
            warnings.Add("Could not read the proxy Windows services use.");
        else if (winHttp.Server is not null)
        {
            findings.Add(new Finding
            {
                Group = ProxyGroup,
                Label = "Proxy for Windows services",
                Value = winHttp.Server,
                Severity = FindingSeverity.Warning,
                Note = "Windows Update and other services go through this proxy. Fine at work, unexpected at home.",
                Detail = $"WinHTTP proxy {winHttp.Server}, bypass {winHttp.Bypass ?? "(none)"}",
            });
        }

        var changes = new List<PlannedChange>
        {
            Step(NetworkStep.FlushDns, "Clear the website addresses Windows remembers, so each site is looked up fresh.",
                "ipconfig /flushdns", selected: true, suggested: true),
            Step(NetworkStep.RenewAddress, "Get a new address from the router. The connection drops for a few seconds.",
                "ipconfig /release; ipconfig /renew", selected: true, suggested: true),
            Step(NetworkStep.ResetWinsock,
                "Reset how programs connect to the network (Winsock). Needs a restart. Some VPN or security programs may need reinstalling afterwards.",
                "netsh winsock reset", selected: false, suggested: connected.Count > 0 && noAddress.Count == 0),
            Step(NetworkStep.ResetTcpIp,
                "Reset Windows' internet settings (TCP/IP) to how they came. Needs a restart. Addresses typed in by hand are cleared.",
                "netsh int ip reset", selected: false, suggested: connected.Count > 0 && noAddress.Count == 0),
        };
        // Clearing the services' proxy is offered only when one is set, and never ticked: at work
        // it is usually there on purpose.
        if (winHttp?.Server is not null)
            changes.Add(Step(NetworkStep.ResetWinHttpProxy,
                $"Make Windows services connect directly instead of through {winHttp.Server}.",
                "netsh winhttp reset proxy", selected: false, suggested: false));

        var summary = connected.Count == 0
            ? "This PC is not connected to a network. Check the cable or Wi-Fi first."
            : noAddress.Count > 0
                ? "The router did not give this PC an address. Getting a new one is the fix to try first."
                : "The connection is up. If websites still will not open, the standard fixes below often help.";
        return new NetworkPlan(summary, findings, changes, warnings);
    }

    private static string Joined(IReadOnlyList<string> items) => items.Count == 0 ? "(none)" : string.Join(", ", items);

    private static PlannedChange Step(NetworkStep step, string description, string command, bool selected, bool suggested)
        => new()
        {
            Kind = ChangeKind.ProcessCommand,
            Description = description,
            Target = command,
            IsReversible = false,
            Selected = selected,
            Suggested = suggested,
            State = step,
        };

    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        var steps = analysis.Changes
            .Where(c => c.Selected && c.State is NetworkStep)
            .Select(c => (NetworkStep)c.State!)
            .Distinct().Order().ToList();
        if (steps.Count == 0)
            return new ExecutionResult { ModuleId = Id, Succeeded = true, Summary = "Nothing was selected, so nothing was changed." };

        var done = new List<string>();
        var warnings = new List<string>();
        var errors = new List<string>();
        var applied = 0;
        var restartNeeded = false;

        for (var i = 0; i < steps.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var step = steps[i];
            context.Report(Id, StepName(step), (i + 1) * 100.0 / (steps.Count + 1));

            bool ok;
            if (step == NetworkStep.RenewAddress)
            {
                // Release fails on adapters that do not use DHCP; that is no reason to skip the renew.
                var release = await Run(context, Ipconfig, "/release", cancellationToken).ConfigureAwait(false);
                if (!release.Succeeded) warnings.Add("Some adapters would not let go of their address; a new one was asked for anyway.");
                ok = (await Run(context, Ipconfig, "/renew", cancellationToken).ConfigureAwait(false)).Succeeded;
            }
            else
            {
                var (file, arguments) = CommandFor(step);
                ok = (await Run(context, file, arguments, cancellationToken).ConfigureAwait(false)).Succeeded;
            }

            if (ok)
            {
                applied++;
                done.Add(DoneText(step));
                restartNeeded |= step is NetworkStep.ResetWinsock or NetworkStep.ResetTcpIp;
            }
            else
            {
                errors.Add(FailedText(step));
            }
        }

        context.Report(Id, "Done", 100);
        var summary = (done.Count > 0 ? string.Join(" ", done) : "Nothing was changed.")
                      + (restartNeeded ? " Restart the PC to finish." : "");
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = summary,
            ChangesApplied = applied,
            ChangesSkipped = steps.Count - applied,
            Warnings = warnings,
            Errors = errors,
        };
    }

    /// <summary>Runs one command; ProcessRunner records it in the log as an action.</summary>
    private Task<ProcessResult> Run(ModuleContext context, string file, string arguments, CancellationToken cancellationToken)
        => _system.Run(file, arguments, TimeSpan.FromMinutes(2), context, cancellationToken);

    private static string Ipconfig => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ipconfig.exe");
    private static string Netsh => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");

    private static (string File, string Arguments) CommandFor(NetworkStep step) => step switch
    {
        NetworkStep.FlushDns => (Ipconfig, "/flushdns"),
        NetworkStep.ResetWinsock => (Netsh, "winsock reset"),
        NetworkStep.ResetTcpIp => (Netsh, "int ip reset"),
        _ => (Netsh, "winhttp reset proxy"),
    };

    private static string StepName(NetworkStep step) => step switch
    {
        NetworkStep.FlushDns => "Clearing remembered website addresses",
        NetworkStep.ResetWinsock => "Resetting Winsock",
        NetworkStep.ResetTcpIp => "Resetting TCP/IP",
        NetworkStep.ResetWinHttpProxy => "Clearing the proxy for Windows services",
        _ => "Getting a new address from the router",
    };

    private static string DoneText(NetworkStep step) => step switch
    {
        NetworkStep.FlushDns => "Cleared the remembered website addresses.",
        NetworkStep.ResetWinsock => "Reset Winsock.",
        NetworkStep.ResetTcpIp => "Reset TCP/IP.",
        NetworkStep.ResetWinHttpProxy => "Windows services now connect directly.",
        _ => "Got a new address from the router.",
    };

    private static string FailedText(NetworkStep step) => step switch
    {
        NetworkStep.RenewAddress => "The router did not give a new address. Restarting the router and then this PC often helps.",
        _ => $"{StepName(step)} did not finish. The log has what Windows said.",
    };

    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
        => Task.FromResult(ExecutionResult.Blocked(Id,
            "Windows keeps no copy of the network settings it resets, so there is nothing to put back."));

    // ---------------------------------------------------------------------
    // Readers
    // ---------------------------------------------------------------------

    /// <summary>
    /// The signed-in user's proxy settings from their own hive; null when they cannot be read,
    /// which is not the same as no proxy.
    /// </summary>
    public static UserProxy? ReadUserProxy(ModuleContext context)
        => NetworkProbe.ReadProxy(context.Logger) is { UserProxyOn: { } on } facts
            ? new UserProxy(on, facts.UserProxyServer, facts.UserSetupScript)
            : null;

    /// <summary>
    /// The machine's WinHTTP proxy from the settings <c>netsh winhttp set proxy</c> writes; null when
    /// they cannot be read. With none saved, services connect directly.
    /// </summary>
    public static WinHttpProxy? ReadWinHttpProxy()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(InternetSettingsKey + @"\Connections");
            var (_, server, bypass) = key?.GetValue("WinHttpSettings") is byte[] blob
                ? NetworkProbe.ParseWinHttpSettings(blob)
                : (false, null, null);
            return new WinHttpProxy(server, bypass);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Each operation that reads or changes the machine is a delegate, so the plan and the order of
    /// the fixes can be driven without a network.
    /// </summary>
    internal sealed class NetworkSystem
    {
        public required Func<IReadOnlyList<NetAdapterInfo>> ReadAdapters { get; init; }
        public required Func<ModuleContext, UserProxy?> ReadUserProxy { get; init; }
        public required Func<WinHttpProxy?> ReadWinHttpProxy { get; init; }
        public required Func<string, string, TimeSpan, ModuleContext, CancellationToken, Task<ProcessResult>> Run { get; init; }

        public static NetworkSystem Real => new()
        {
            ReadAdapters = () => NetworkProbe.ReadAdapters(null, "repair-network"),
            ReadUserProxy = NetworkResetModule.ReadUserProxy,
            ReadWinHttpProxy = NetworkResetModule.ReadWinHttpProxy,
            Run = (file, arguments, timeout, context, ct) =>
                ProcessRunner.RunAsync(file, arguments, context.Logger, "repair-network", timeout, ct),
        };
    }
}
