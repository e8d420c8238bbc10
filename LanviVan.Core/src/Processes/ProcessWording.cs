using System.Globalization;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Processes;

/// <summary>
/// The pure half of the process module: what a program is called, who signed it, what it is
/// connected to, and which programs to show first.
/// </summary>
/// <remarks>
/// Kept apart because all of this is decided from values already collected - the program's file,
/// its signature, its connections - and never from the machine again, so it can be tested, and
/// the only thing left for the module is to collect and to act.
/// </remarks>
public static class ProcessWording
{
    /// <summary>The top banner: the question the tool was opened with.</summary>
    public const string Group_Now = "Right now";

    /// <summary>The top banner: the processor.</summary>
    public const string Group_Cpu = "Using the most processor";

    /// <summary>The top banner: memory.</summary>
    public const string Group_Memory = "Using the most memory";

    /// <summary>The top banner: what the heuristics flag.</summary>
    public const string Group_Flagged = "Worth a look";

    /// <summary>The top banner: what is talking to the network.</summary>
    public const string Group_Internet = "Talking to the internet";

    /// <summary>
    /// A friendly name for a process: its file's description, or its file name without the
    /// extension when there is none.
    /// </summary>
    public static string FriendlyName(ProcessInfo p)
    {
        ArgumentNullException.ThrowIfNull(p);

        // Pid 0 and 4 are special on Windows, so they are named before the name switch and the
        // file lookup.
        if (p.Pid == 0) return "Idle time";
        if (p.Pid == 4) return "Windows itself";

        // Processes Windows itself runs, named as parts of Windows.
        switch (p.Name.ToLowerInvariant())
        {
            case "svchost.exe": return "Windows service host";
            case "memory compression": return "Windows memory compression";
            case "registry": return "Windows registry";
            case "secure system": return "Windows secure system";
        }

        // Falls back to the stem when the file has no description, so a name is always returned.
        return p.File.Description ?? Stem(p.Name);
    }

    /// <summary>
    /// What to show for a program in a table: its friendly name, with the name it goes by kept
    /// against it when the two are not already the same - so five rows that would all read
    /// "Google Chrome" stay apart, and rows stay searchable by the process name.
    /// </summary>
    public static string Label(ProcessInfo p)
    {
        string friendly = FriendlyName(p);
        // Only adds the process name in brackets when it would tell the reader something. For
        // "chrome.exe" described as "Google Chrome" this gives "Google Chrome (chrome.exe)".
        return !friendly.Equals(Stem(p.Name), StringComparison.OrdinalIgnoreCase) &&
            !friendly.Equals(p.Name, StringComparison.OrdinalIgnoreCase)
            ? $"{friendly} ({p.Name})"
            : p.Name;
    }

    /// <summary>
    /// Who wrote the file: the signer when the file is signed, otherwise the company its own
    /// version information names.
    /// </summary>
    public static string Publisher(ProcessInfo p)
    {
        SignatureInfo? signature = p.Signature;
        if (signature?.IsSigned == true) return signature.FriendlyName;

        // Not yet checked: the file's own company stands in until the signature is known.
        if (signature is null && p.Path is not null) return p.File.Company ?? "Checking";
        return p.File.Company ?? "Unknown";
    }

    /// <summary>The signature check's answer in words, shown in the details so it is always
    /// open to checking.</summary>
    public static string SignatureText(ProcessInfo p) => p is null
        ? "Could not be checked"
        : p.Path is null
            ? "Unknown (Windows did not give the file's location)"
            : p.Signature is not { } signature
                ? "Checking"
                : signature.IsSigned
                    ? "Signed by " + signature.FriendlyName + (signature.Source == SignatureSource.Catalog ? " (Windows catalog)" : string.Empty)
                    : signature.Status == SignatureStatus.Invalid
                        ? "Signature does not check out"
                        : signature.Status == SignatureStatus.NotSigned
                            ? "Not signed"
                            : "Could not be checked";

    /// <summary>A file name without its extension: the part people remember.</summary>
    public static string Stem(string name) =>
        name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    /// <summary>
    /// Processor time as this tool shows it: no decimal places at all once it is at least ten –
    /// <c>100%</c> rather than <c>100.4%</c> – one beneath that, and anything below a tenth
    /// written as <c>under 0.1%</c>.
    /// </summary>
    public static string CpuText(double? percent)
    {
        if (percent is null) return string.Empty;
        double value = percent.Value;
        // Zero or a negative reading shows as "0%" rather than "under 0.1%".
        if (value <= 0) return "0%";
        if (value < 0.1) return "under 0.1%";
        // 9.96 shows as "10.0%" because rounding happens after the below-ten test. The culture's
        // decimal separator is used.
        return (value < 10 ? value.ToString("0.0", CultureInfo.CurrentCulture) : value.ToString("0", CultureInfo.CurrentCulture)) + "%";
    }

    /// <summary>A per second rate, as the size formatter writes it – or 0 below one byte a second.</summary>
    public static string RateText(double? bytesPerSecond) =>
        bytesPerSecond is null ? string.Empty : bytesPerSecond.Value < 1 ? "0" : ByteSize.Format((long)bytesPerSecond.Value) + "/s";

    /// <summary>
    /// The programs that are using the most of something, grouped as somebody would count them:
    /// a browser that runs as nine processes is one program. <c>byCpu</c> ranks by processor
    /// time instead of memory; the rest is the same whichever way it is ranked.
    /// </summary>
    public static IReadOnlyList<AppUsage> TopApps(ProcessSnapshot snapshot, bool byCpu, int count)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Without processor readings a CPU ranking would be all zeros, so it returns none rather
        // than misleading rows.
        if (byCpu && !snapshot.HasCpu) return [];

        return [.. snapshot.Programs
            // One entry per executable, however many processes it runs as.
            .GroupBy(p => (p.Path ?? p.Name).ToLowerInvariant())
            .Select(g => new AppUsage(
                FriendlyName(g.First()),
                g.Sum(p => p.CpuPercent ?? 0),
                g.Sum(p => p.Raw.PrivateWorkingSet),
                g.Count(),
                g.First().Path))
            .OrderByDescending(a => byCpu ? a.CpuPercent : a.Memory)
            .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(Math.Max(0, count))];
    }

    /// <summary>
    /// The answer the overview's card leads with, naming the program:
    /// <c>Google Chrome: 10% of the processor (runs as 9 parts)</c>.
    /// </summary>
    public static string CardLine(AppUsage app, bool byCpu)
    {
        ArgumentNullException.ThrowIfNull(app);

        string what = byCpu ? CpuText(app.CpuPercent) + " of the processor" : ByteSize.Format(app.Memory);
        string parts = app.Count > 1 ? $" (runs as {app.Count} parts)" : string.Empty;
        return $"{app.Name}: {what}{parts}";
    }

    /// <summary>A connection state in words - the connections table's what column.</summary>
    /// <remarks>An unknown state is left blank.</remarks>
    public static string StateText(TcpConnectionState state) => state switch
    {
        TcpConnectionState.Established => "connected",
        TcpConnectionState.Listen => "waiting for connections",
        TcpConnectionState.SynSent or TcpConnectionState.SynReceived => "connecting",
        TcpConnectionState.Unknown => string.Empty,
        _ => "closing",
    };

    /// <summary>
    /// A connection the way the expanded view writes it: 'TCP 192.168.1.4:52340 to 203.0.113.78:443,
    /// connected', with ' (internet)' added when the other end is outside the local network.
    /// </summary>
    public static string ConnectionText(NetConnection c)
    {
        ArgumentNullException.ThrowIfNull(c);

        string local = ProcessRules.Endpoint(c.LocalAddress, c.LocalPort);
        if (c.Protocol == ConnectionProtocol.Udp) return "UDP " + local;

        // With no remote end, as for a listening socket, the line has no "to" part and no internet
        // mark.
        return c.RemoteAddress is null
            ? "TCP " + local + ", " + StateText(c.State)
            : $"TCP {local} to {ProcessRules.Endpoint(c.RemoteAddress, c.RemotePort)}, {StateText(c.State)}" + (c.IsExternal ? " (internet)" : string.Empty);
    }

    /// <summary>
    /// The find-out link for a program: a Bing search for its file name.
    /// </summary>
    public static string? SearchUrl(string fileNameOrPath)
    {
        if (string.IsNullOrWhiteSpace(fileNameOrPath)) return null;

        // Just the file: the folder it sits in means nothing on somebody else's search page.
        string name = Path.GetFileName(fileNameOrPath.Trim().TrimEnd('\\'));
        return string.IsNullOrWhiteSpace(name) ? null : "https://www.bing.com/search?q=" + Uri.EscapeDataString(name);
    }

    /// <summary>
    /// The sentences the overview leads with: how many processes are running and how many of
    /// them are worth a look.
    /// </summary>
    public static string Summary(ProcessSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Programs is counted more than once here, and it is enumerated again for the flagged
        // count.
        int count = snapshot.Programs.Count();
        if (count == 0) return "Windows did not return the list of running programs.";

        int flagged = snapshot.Programs.Count(p => p.IsFlagged);
        string plain = Words.Count(count, "process", "processes") + " running.";
        return flagged switch
        {
            0 => plain + " Nothing looks out of place.",
            1 => plain + " 1 is worth a look.",
            _ => plain + $" {flagged} are worth a look.",
        };
    }

    /// <summary>
    /// The findings for Home's own card, grouped the way the other checks group theirs.
    /// </summary>
    public static IReadOnlyList<Finding> Findings(ProcessSnapshot snapshot, int top = 5)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var findings = new List<Finding>();
        var all = snapshot.Programs.ToList();

        findings.Add(new Finding
        {
            Group = Group_Now,
            Label = "Processes running",
            Value = all.Count.ToString(CultureInfo.CurrentCulture),
            Detail = $"{all.Sum(p => p.Raw.ThreadCount)} threads, {all.Sum(p => p.Raw.HandleCount)} handles, {snapshot.ProcessorCount} logical processors.",
        });

        if (snapshot.HasCpu)
        {
            findings.Add(new Finding { Group = Group_Now, Label = "Processor in use", Value = CpuText(snapshot.TotalCpuPercent) });
        }

        findings.Add(new Finding
        {
            Group = Group_Now,
            Label = "Memory in use by programs",
            Value = ByteSize.Format(all.Sum(p => p.Raw.PrivateWorkingSet)),
            Detail = "Private bytes in all: " + ByteSize.Format(all.Sum(p => p.Raw.PrivateBytes)) + ".",
        });

        // The programs using the most processor and memory, each counted once however many
        // processes it runs as.
        foreach (AppUsage app in TopApps(snapshot, byCpu: true, top))
        {
            findings.Add(new Finding
            {
                Group = Group_Cpu,
                Label = app.Name,
                Value = CpuText(app.CpuPercent),
                Note = app.Count > 1 ? $"Runs as {app.Count} parts." : null,
                Detail = app.Path,
            });
        }

        foreach (AppUsage app in TopApps(snapshot, byCpu: false, top))
        {
            findings.Add(new Finding
            {
                Group = Group_Memory,
                Label = app.Name,
                Value = ByteSize.Format(app.Memory),
                Note = app.Count > 1 ? $"Runs as {app.Count} parts." : null,
                Detail = app.Path,
            });
        }

        var flagged = all
            .Where(p => p.IsFlagged)
            .OrderByDescending(p => p.FlagSeverity)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The flagged group always has at least one row, so Home's card does not lose the group
        // when nothing is flagged.
        if (flagged.Count == 0)
        {
            findings.Add(new Finding { Group = Group_Flagged, Label = "Nothing looks out of place", Value = "None", Severity = FindingSeverity.Good });
        }

        foreach (ProcessInfo p in flagged)
        {
            // The parent can be missing from the snapshot, for example once it has exited. Then no
            // "Started by" is written.
            ProcessInfo? parent = p.ParentPid is { } ppid ? snapshot.Find(ppid) : null;
            findings.Add(new Finding
            {
                Group = Group_Flagged,
                Label = Label(p),
                Value = p.FlagSeverity == FindingSeverity.Problem ? "Check this" : Group_Flagged,
                Severity = p.FlagSeverity,
                Note = string.Join(" ", p.Flags.Select(f => f.Reason)),
                Detail = Detail(p, parent),
            });
        }

        // One row per process talking to the internet, with the distinct endpoints it talks to;
        // the expanded view still lists every connection.
        foreach (ProcessInfo p in all.Where(p => p.ExternalConnectionCount > 0)
            .OrderByDescending(p => p.ExternalConnectionCount).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Several connections to the same address and port are listed once. Value still counts
            // every connection.
            var endpoints = p.Connections.Where(c => c.IsExternal)
                .Select(c => ProcessRules.Endpoint(c.RemoteAddress, c.RemotePort)).Distinct().ToList();
            findings.Add(new Finding
            {
                Group = Group_Internet,
                Label = Label(p),
                Value = Words.Count(p.ExternalConnectionCount, "connection", "connections"),
                Note = Publisher(p) is "Unknown" or "Checking" ? null : $"From {Publisher(p)}.",
                Detail = $"PID {p.Pid}. To {Words.List(endpoints, 5)}.",
            });
        }

        return findings;
    }

    private static string Detail(ProcessInfo p, ProcessInfo? parent)
    {
        var parts = new List<string> { $"PID {p.Pid}", "Path: " + (p.Path ?? "unknown"), "Signature: " + SignatureText(p) };
        if (parent is not null) parts.Add($"Started by: {parent.Name} (PID {parent.Pid})");
        if (!string.IsNullOrWhiteSpace(p.Identity.CommandLine)) parts.Add("Command line: " + p.Identity.CommandLine);
        // The parts are joined with ". " and end in ".", which suits both a path and a command
        // line as they are.
        return string.Join(". ", parts) + ".";
    }
}
