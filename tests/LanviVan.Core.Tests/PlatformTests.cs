/*
 * Tests platform helpers that each take literal input, so no machine state is read. They cover the
 * restart gate that repair tools hit, parsing of a DISM package listing to find a removable
 * cumulative update, the wording of update error codes, and progress percentages read from DISM
 * and SFC output. They also grade firewall profiles and decide who is providing antivirus
 * protection. The restart test ties ServicingState to ProcedureRunner: the sentence the gate
 * produces must be the one IsWaitingForRestart recognises.
 */
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Procedures;

namespace LanviVan.Core.Tests;

public sealed class PlatformTests
{
    // The repair tools refuse to run while a restart is pending, and procedures recognise that
    // refusal by its exact sentence.
    [Fact]
    public void RestartGateBlocksWithTheSentenceProceduresWaitFor()
    {
        // With no restart pending the gate returns null, which lets the tool go ahead.
        Assert.Null(ServicingState.Gate("repair-system-files", RestartState.None));

        // Either flag of RestartState blocks: this gate sets only the update-restart flag, while
        // the execution gate below sets only the first flag.
        var gate = ServicingState.Gate("repair-system-files", new RestartState(false, UpdateRestartRequired: true));
        var run = ServicingState.GateExecution("repair-system-files", new RestartState(true, false));

        Assert.NotNull(gate);
        Assert.True(ProcedureRunner.IsWaitingForRestart(gate.BlockedReason));
        // GateExecution hands back a failed execution result whose Summary carries the same
        // sentence as the analysis gate's BlockedReason.
        Assert.False(run!.Succeeded);
        Assert.True(ProcedureRunner.IsWaitingForRestart(run.Summary));
    }

    // update-doctor: the cumulative update behind the running revision is found, with the newest
    // superseded revision still in the store to go back to.
    [Fact]
    public void DismListingFindsTheRemovableCumulativeUpdate()
    {
        // Three packages: two rollup revisions of the same base build, one Superseded and one
        // Installed, plus a package that is not a rollup.
        const string listing = """
            Deployment Image Servicing and Management tool

            Package Identity : Package_for_RollupFix~31bf3856ad364e35~amd64~~19041.4170.1.8
            State : Superseded
            Release Type : Security Update

            Package Identity : Package_for_RollupFix~31bf3856ad364e35~amd64~~19041.4291.1.10
            State : Installed
            Release Type : Security Update

            Package Identity : Package_for_KB5011048~31bf3856ad364e35~amd64~~10.0.9.0
            State : Installed
            """;

        var packages = ServicingPackages.Parse(listing);
        // Asked for revision 4291, the finder picks the installed rollup ending in .4291 and
        // reports 4170, the superseded rollup still listed, as the revision to go back to.
        var last = ServicingPackages.FindLatestCumulative(packages, 4291);

        Assert.Equal(3, packages.Count);
        Assert.NotNull(last);
        Assert.EndsWith("19041.4291.1.10", last.Package.Identity);
        Assert.Equal(4170, last.PreviousRevision);
        // No rollup at revision 5000 is listed, so the result is null rather than the newest
        // rollup.
        Assert.Null(ServicingPackages.FindLatestCumulative(packages, 5000));
    }

    [Theory]
    [InlineData(-2146498529, "repair-system-files", true)]
    [InlineData(0x1234, null, false)]
    public void UpdateErrorsAreWordedWithTheirCodeAndTool(int hresult, string? tool, bool known)
    {
        // Both a known and an unknown code get the formatted code and a non-blank next step; only
        // the known code names a tool to run.
        var advice = UpdateErrors.Explain(hresult);

        Assert.Equal(UpdateErrors.Format(hresult), advice.Code);
        Assert.Equal(tool, advice.ToolId);
        Assert.Equal(known, UpdateErrors.IsKnown(hresult));
        Assert.False(string.IsNullOrWhiteSpace(advice.NextStep));
    }

    [Theory]
    [InlineData("[==========                 40.0%                          ]", true, 40.0)]
    [InlineData("Verification 45% complete.", true, 45.0)]
    [InlineData("The operation completed successfully.", false, 0.0)]
    public void ToolOutputProgressIsRead(string line, bool found, double percent)
    {
        // Lines starting with "Verification" go to the SFC parser and all others to the DISM bar
        // parser; a line without a percent returns false with value 0.
        var read = line.StartsWith("Verification", StringComparison.Ordinal)
            ? OutputProgress.TryParseSfc(line, out var value)
            : OutputProgress.TryParseDism(line, out value);

        Assert.Equal(found, read);
        Assert.Equal(percent, value);
        // Within maps a percent onto a sub-range: 50% of the span from 20 to 40 is 20 + 0.5 × 20 =
        // 30.
        Assert.Equal(30.0, OutputProgress.Within(20, 40, 50));
    }

    // security-sweep and health-check: a firewall profile that is off is only a problem when nothing
    // else covers the computer and the profile is in use.
    [Theory]
    [InlineData("fw.public", 1, null, false, FindingSeverity.Good)]
    [InlineData("fw.public", 0, null, false, FindingSeverity.Problem)]
    [InlineData("fw.public", 0, "Norton Firewall", false, FindingSeverity.Info)]
    [InlineData("fw.domain", 0, null, false, FindingSeverity.Info)]
    [InlineData("fw.domain", 0, null, true, FindingSeverity.Problem)]
    [InlineData("fw.private", null, null, false, FindingSeverity.Info)]
    public void FirewallProfilesAreGradedAgainstWhoIsInCharge(string key, int? enabled, string? thirdParty, bool domain, FindingSeverity severity)
    {
        // key[3..] strips "fw.", so "fw.public" gives "PUBLIC", and ProfileKey must turn that back
        // into the lowercase key.
        Assert.Equal(key, FirewallStatus.ProfileKey(key[3..].ToUpperInvariant()));
        // Enabled 1 is Good; 0 is a Problem only when no third-party firewall is named and, for
        // the domain profile, the PC is on a domain; an unread state (null) is Info.
        Assert.Equal(severity, FirewallStatus.ClassifyProfile(key, enabled, thirdParty, domain).Severity);
    }

    [Theory]
    [InlineData(true, null, ProtectionOwner.Defender)]
    [InlineData(false, false, ProtectionOwner.Nobody)]
    [InlineData(null, null, ProtectionOwner.Unknown)]
    public void ProtectionOwnerIsUnknownRatherThanNobodyWhenUnread(bool? defenderEnabled, bool? scanning, ProtectionOwner owner)
    {
        // When Defender's state is unread the product list is empty; otherwise it holds one
        // Defender entry whose state value differs between the enabled and disabled rows.
        var products = defenderEnabled is null
            ? Array.Empty<AntivirusProduct>()
            : [new AntivirusProduct("Windows Defender", defenderEnabled.Value ? 0x61100 : 0x60100) { IsDefender = true }];

        // An empty list with unknown scanning gives Unknown rather than Nobody, while a disabled
        // Defender with scanning false gives Nobody.
        Assert.Equal(owner, AntivirusStatus.WhoIsProtecting(new AntivirusPicture(products, true), scanning));
    }
}
