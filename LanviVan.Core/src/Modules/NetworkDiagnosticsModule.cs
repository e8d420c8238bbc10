using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Technician;

namespace LanviVan.Core.Modules;

/// <summary>
/// The read-only suite that tests the connection the way a technician does: not "the internet is down",
/// but which part of it is — no network adapter, no link, no IP address, no router, no working DNS, one
/// site down, or a proxy or hosts file in the way. It changes nothing: nothing is renewed or flushed, and
/// its only answer is the report.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NetworkDiagnosticsModule : IToolModule, IReadOnlyTool
{
    /// <inheritdoc />
    public string Id => "network-diagnostics";

    /// <inheritdoc />
    public string Name => "Network Details";

    /// <inheritdoc />
    public ToolCategory Category => ToolCategory.Diagnostics;

    /// <inheritdoc />
    public string Description =>
        "Tests the connection step by step: the network adapter, the router, website name lookups (DNS) and "
        + "the internet, plus Wi-Fi signal, proxies and the hosts file. It only looks and changes nothing.";

    /// <inheritdoc />
    public RiskLevel RiskLevel => RiskLevel.Low;

    /// <inheritdoc />
    public bool IncludeInTuneUp => false;

    /// <inheritdoc />
    public bool SupportsUndo => false;

    /// <inheritdoc />
    public bool IsAvailable(out string? unavailableReason)
    {
        // Everything it reads is part of Windows, so there is nothing to be unavailable for.
        unavailableReason = null;
        return true;
    }

    /// <inheritdoc />
    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        // The module id is passed in so progress from the probe is reported under this module.
        NetworkFacts facts = await NetworkProbe.ReadAsync(context, Id, cancellationToken).ConfigureAwait(false);

        // The probe has finished reading by this point, so progress is reported as complete before
        // the report is assembled, which does no further probing.
        context.Report(Id, "Done", 100, null);

        var warnings = new List<string>();
        // An empty adapter list still produces a result; the warning marks that every later step
        // had nothing to test rather than that each step failed.
        if (facts.Adapters.Count == 0)
        {
            warnings.Add("Windows did not list any network adapters.");
        }
        // A null Hosts fails this pattern, so only a hosts file that was looked at and could not
        // be read raises the warning.
        if (facts.Hosts is { Readable: false })
        {
            warnings.Add("The hosts file could not be read.");
        }

        // The summary and findings come from the same facts, so they describe the same reading of
        // the connection.
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = NetworkDetails.Summarise(facts),
            Findings = NetworkDetails.Build(facts),
            Warnings = warnings,
        };
    }

    /// <inheritdoc />
    public Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
        => Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = "Network Details only looks, so there was nothing to run.",
        });

    /// <inheritdoc />
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
        => Task.FromResult(ExecutionResult.Blocked(Id, "Network Details only looks, so there is nothing to undo."));
}
