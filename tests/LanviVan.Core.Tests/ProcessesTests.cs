/*
 * Tests the What's Running rules and wording. ProcessRules raises flags from a process's name,
 * path and signature against a fixed folder layout, and maps token RIDs to integrity levels.
 * ProcessWording produces the summary, the findings, the TCP state text and the connection text.
 * The Process helper fills Flags by calling ProcessRules.Flags with the same folder layout, so the
 * wording test sees exactly the flags the rules raise. NetConnection.IsExternal decides which
 * connections count as the internet.
 */
using System.Net;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Processes;

namespace LanviVan.Core.Tests;

/// <summary>What's Running (whats-running): the listing's wording, flags, integrity and connections.</summary>
public sealed class ProcessesTests
{
    /// <summary>
    /// The folder layout the rules compare paths against, passed in the order the record takes
    /// them, including an extra system temp folder.
    /// </summary>
    private static readonly ProcessPathContext Ctx = new(
        @"C:\Windows", @"C:\Windows\System32", @"C:\Windows\SysWOW64", @"C:\Users", @"C:\Users\Public",
        [@"C:\Windows\SystemTemp"], @"C:\Program Files", @"C:\ProgramData");

    /// <summary>
    /// A valid embedded signature from a third-party publisher, so being signed raises no flag.
    /// </summary>
    private static readonly SignatureInfo Signed = new(SignatureSource.Embedded, "CN=Contoso Ltd, O=Contoso Ltd", SignatureStatus.Valid);

    private static ProcessInfo Process(int pid, string name, string path, SignatureInfo signature,
        params NetConnection[] connections) => new()
    {
        Raw = new RawProcess { Pid = pid, Name = name, PrivateWorkingSet = 50_000_000, ThreadCount = 4 },
        Identity = new ProcessIdentity(path, null, null, IntegrityLevel.Medium, false),
        Signature = signature,
        CpuPercent = 2,
        Connections = connections,
        Flags = ProcessRules.Flags(name, path, signature, Ctx)
    };

    [Fact]
    public void TheListingNamesWhatIsWorthALookAndWhatTalksToTheInternet()
    {
        // An established TCP connection from a private address to a public one on port 443, which
        // counts as external.
        var remote = new NetConnection(ConnectionProtocol.Tcp, IPAddress.Parse("192.168.1.4"), 52340,
            IPAddress.Parse("203.0.113.78"), 443, TcpConnectionState.Established, 20);
        // The Idle entry with pid 0 is left out of the count, so three entries give "2 processes
        // running".
        var snapshot = new ProcessSnapshot
        {
            Taken = DateTimeOffset.Now,
            HasCpu = true,
            Processes =
            [
                new ProcessInfo { Raw = new RawProcess { Pid = 0, Name = "Idle" } },
                Process(10, "setup.exe", @"C:\Users\ann\Downloads\setup.exe", SignatureInfo.Unsigned),
                Process(20, "sync.exe", @"C:\Program Files\Contoso\sync.exe", Signed, remote),
            ]
        };

        // Only the unsigned program in Downloads is worth a look; the signed one in Program Files
        // raises no flag.
        Assert.Equal("2 processes running. 1 is worth a look.", ProcessWording.Summary(snapshot));
        var findings = ProcessWording.Findings(snapshot);
        var flagged = findings.Single(f => f.Group == ProcessWording.Group_Flagged);
        // The flagged finding's note names both reasons: the location and the missing signature.
        Assert.Contains("Downloads", flagged.Note);
        Assert.Contains("not signed", flagged.Note);
        // One external connection across all processes.
        Assert.Equal("1 connection", findings.Single(f => f.Group == ProcessWording.Group_Internet).Value);
    }

    [Theory]
    [InlineData(@"C:\Users\ann\Downloads\tool.exe", ProcessFlagKind.RunsFromDownloads)]
    [InlineData(@"C:\Users\ann\AppData\Roaming\tool.exe", ProcessFlagKind.RunsFromAppDataRoot)]
    [InlineData(@"C:\Users\ann\AppData\Local\Temp\tool.exe", ProcessFlagKind.RunsFromTemp)]
    [InlineData(@"C:\Windows\SystemTemp\tool.exe", ProcessFlagKind.RunsFromTemp)]
    [InlineData(@"C:\Users\Public\tool.exe", ProcessFlagKind.RunsFromPublic)]
    public void WhereAProgramRunsFromRaisesOneLocationFlag(string path, ProcessFlagKind kind)
    {
        // For a signed tool, each location raises exactly one flag, and the system temp folder
        // from the layout counts as temp.
        var flags = ProcessRules.Flags("tool.exe", path, Signed, Ctx);

        Assert.Equal(kind, Assert.Single(flags).Kind);
    }

    [Fact]
    public void ALookAlikeNameIsFlaggedUnlessMicrosoftSignedIt()
    {
        var microsoft = new SignatureInfo(SignatureSource.Catalog, "CN=Microsoft Windows, O=Microsoft Corporation", SignatureStatus.Valid);
        var broken = new SignatureInfo(SignatureSource.Embedded, "CN=Contoso", SignatureStatus.Invalid);

        // A name that looks like a system process's is flagged under a third-party signature but
        // not under the platform publisher's valid catalog signature.
        Assert.Contains(ProcessRules.Flags("svch0st.exe", @"C:\Program Files\x\svch0st.exe", Signed, Ctx), f => f.Kind == ProcessFlagKind.LookAlikeName);
        Assert.DoesNotContain(ProcessRules.Flags("svch0st.exe", @"C:\Program Files\x\svch0st.exe", microsoft, Ctx), f => f.Kind == ProcessFlagKind.LookAlikeName);
        var worst = ProcessRules.Flags("tool.exe", @"C:\Users\ann\Downloads\tool.exe", broken, Ctx);
        // The invalid signature sorts ahead of the Downloads flag, so the worst flag comes first.
        Assert.Equal(ProcessFlagKind.BadSignature, worst[0].Kind);
    }

    [Theory]
    [InlineData(-1, IntegrityLevel.Unknown)]
    [InlineData(0x0000, IntegrityLevel.Untrusted)]
    [InlineData(0x1000, IntegrityLevel.Low)]
    [InlineData(0x2000, IntegrityLevel.Medium)]
    [InlineData(0x2100, IntegrityLevel.MediumPlus)]
    [InlineData(0x3000, IntegrityLevel.High)]
    [InlineData(0x4000, IntegrityLevel.System)]
    [InlineData(0x5000, IntegrityLevel.Protected)]
    public void TheIntegrityLabelFollowsTheTokensRid(long rid, IntegrityLevel level)
    {
        // -1 maps to Unknown, and each listed value maps to the level paired with it.
        Assert.Equal(level, ProcessRules.IntegrityFromRid(rid));
    }

    [Theory]
    [InlineData(5, "connected")]
    [InlineData(2, "waiting for connections")]
    [InlineData(3, "connecting")]
    [InlineData(11, "closing")]
    [InlineData(0, "")]
    public void ARawTcpTableStateReadsAsWords(int mibState, string words)
    {
        // Raw table numbers are cast straight to the enum; state 0 gives empty text.
        Assert.Equal(words, ProcessWording.StateText((TcpConnectionState)mibState));
    }

    [Fact]
    public void OnlyAnEstablishedTcpConnectionToAPublicAddressCountsAsTheInternet()
    {
        var publicAddress = IPAddress.Parse("203.0.113.78");
        var local = IPAddress.Parse("10.0.0.2");

        // Only this case counts as external: an established TCP connection to a public address.
        Assert.True(new NetConnection(ConnectionProtocol.Tcp, local, 1, publicAddress, 443, TcpConnectionState.Established, 1).IsExternal);
        // A connection in time-wait, a private remote address and any UDP socket are not external.
        Assert.False(new NetConnection(ConnectionProtocol.Tcp, local, 1, publicAddress, 443, TcpConnectionState.TimeWait, 1).IsExternal);
        Assert.False(new NetConnection(ConnectionProtocol.Tcp, local, 1, IPAddress.Parse("192.168.1.1"), 443, TcpConnectionState.Established, 1).IsExternal);
        Assert.False(new NetConnection(ConnectionProtocol.Udp, local, 53, publicAddress, 53, TcpConnectionState.Unknown, 1).IsExternal);
        // A UDP endpoint with no remote address is written as the protocol and local address:port
        // only.
        Assert.Equal("UDP 10.0.0.2:53", ProcessWording.ConnectionText(new NetConnection(ConnectionProtocol.Udp, local, 53, null, 0, TcpConnectionState.Unknown, 1)));
    }
}
