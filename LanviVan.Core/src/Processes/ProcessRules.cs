using System.Net;
using System.Net.Sockets;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Processes;

/// <summary>One row of a process table: the item itself and how deeply it nests.</summary>
public sealed record TreeRow<T>(T Item, int Depth);

/// <summary>
/// Pure rules for the process views: the tree, and the integrity-level names.
/// <para>
/// Everything returns a value. Nothing reads a counter, a file, or the clock.
/// </para>
/// </summary>
public static class ProcessRules
{
    /// <summary>
    /// What share of the machine one process used between two readings, as a
    /// percentage the way Task Manager would show it.
    /// </summary>
    /// <remarks>
    /// CPU time is measured across <em>all</em> processors, so a process busy on one
    /// core of eight is 12.5 percent. Guarded the same way as <see cref="Rate"/>: a
    /// reading we could not take, or a clock that did not advance, gives zero rather
    /// than dividing.
    /// </remarks>
    public static double CpuPercent(long cpuDelta100ns, long wallDelta100ns, int processors)
    {
        // A zero or negative CPU delta also gives zero, so a counter that went backwards never
        // shows as negative load. Example: 10,000,000 CPU units over a 10,000,000 wall interval on
        // 8 processors is 12.5.
        if (wallDelta100ns <= 0 || processors <= 0 || cpuDelta100ns <= 0) return 0;
        // The wall delta is widened to double before multiplying so a long interval times many
        // processors cannot overflow; the clamp keeps rounding or skewed readings inside 0 to 100.
        return Math.Clamp(cpuDelta100ns * 100.0 / ((double)wallDelta100ns * processors), 0, 100);
    }

    /// <summary>
    /// How much of something happened per second between two readings.
    /// </summary>
    /// <remarks>
    /// A reading that did not happen, or an interval that did not advance, is zero,
    /// never a divide by zero.
    /// </remarks>
    public static double Rate(long delta, double seconds)
    {
        // A counter that reset between readings gives a negative delta, which reads as zero rather
        // than a negative rate.
        if (seconds <= 0 || delta <= 0) return 0;
        return delta / seconds;
    }

    /// <summary>
    /// The parent pid a process should be hung under, or <c>null</c> if it should
    /// be a root.
    /// </summary>
    /// <remarks>
    /// The subtle part is <em>pid reuse</em>. A live parent is necessary but not
    /// sufficient — Windows reuses pids, so the parent pid can belong to a different
    /// process that arrived <em>after</em> the child. In that case the child has been
    /// orphaned, and hanging it beneath whatever inherited the number is wrong. The
    /// creation-time check is what prevents attaching orphans to strangers.
    /// </remarks>
    public static int? ValidParent(RawProcess child, RawProcess? parent)
    {
        // A parent pid of 0, or one equal to the process's own pid, cannot be a real parent and
        // would make the process its own child.
        if (child.ParentPid == 0 || child.ParentPid == child.Pid || parent is null) return null;
        // Guards against a caller passing a process that is not the one the child names.
        if (parent.Pid != child.ParentPid) return null;
        // A child with no recorded creation time is given the benefit of the doubt; only a parent
        // known to be younger is rejected. Equal times are accepted.
        if (child.CreateTime > 0 && parent.CreateTime > child.CreateTime) return null;
        return parent.Pid;
    }

    /// <summary>
    /// Arranges a flat set of rows as a tree, returning each one with how deep it sits.
    /// </summary>
    /// <remarks>
    /// Rows keep their own columns and only the depth is new, so the caller can draw
    /// the nesting without changing any column's contents.
    /// <para>
    /// Roots and the children of each process are ordered by <paramref name="siblingOrder"/>.
    /// </para>
    /// <para>
    /// A process whose parent is not in this set — gone, or filtered out — is a root.
    /// Anything not reached from a root, because it sits in a cycle, still gets a row
    /// at the top level.
    /// </para>
    /// </remarks>
    public static IReadOnlyList<TreeRow<T>> Tree<T>(IReadOnlyList<T> items, Func<T, int> idOf,
                                                    Func<T, int?> parentOf, IComparer<T> siblingOrder)
    {
        // Only the list is checked; the delegates and comparer are assumed non-null.
        ArgumentNullException.ThrowIfNull(items);

        // Duplicate ids collapse here, and the visited set later gives only the first of them a
        // row.
        var ids = new HashSet<int>(items.Select(idOf));
        var children = new Dictionary<int, List<T>>();
        var roots = new List<T>();

        foreach (var item in items)
        {
            var parent = parentOf(item);
            // A self-parent or a parent outside this set makes the item a root, so filtered views
            // never lose rows.
            if (parent is { } p && p != idOf(item) && ids.Contains(p))
            {
                // Sibling lists are created lazily, so a childless item has no entry and the
                // lookup in the walk simply fails.
                if (!children.TryGetValue(p, out var siblings)) children[p] = siblings = new List<T>();
                siblings.Add(item);
            }
            else
            {
                roots.Add(item);
            }
        }

        // Every sibling list sorts the same way, so the whole tree does too.
        roots.Sort(siblingOrder);
        // Children are sorted before the walk, which relies on each list already being in final
        // order.
        foreach (var siblings in children.Values) siblings.Sort(siblingOrder);

        // Every item gets exactly one row unless ids repeat, so the capacity is the item count.
        var rows = new List<TreeRow<T>>(items.Count);
        var visited = new HashSet<int>();

        // Iterative rather than recursive, so the stack puts no limit on how deep
        // the tree may go.
        void Walk(T root)
        {
            var stack = new Stack<(T Item, int Depth)>();
            stack.Push((root, 0));
            while (stack.Count > 0)
            {
                var (item, depth) = stack.Pop();
                // Marking on pop rather than push means an item reachable twice is emitted once,
                // at the first depth reached.
                if (!visited.Add(idOf(item))) continue;
                rows.Add(new TreeRow<T>(item, depth));

                // Pushed in reverse so they come off in sorted order.
                if (children.TryGetValue(idOf(item), out var sub))
                    for (var i = sub.Count - 1; i >= 0; i--) stack.Push((sub[i], depth + 1));
            }
        }

        // Roots are walked in sorted order, so the output is a preorder of the whole forest.
        foreach (var root in roots) Walk(root);

        // Anything not reached: in a cycle, or hanging off a parent that is itself
        // hanging off a cycle. Either way it gets a row, at the top.
        var leftovers = items.Where(i => !visited.Contains(idOf(i))).ToList();
        // Each leftover starts a walk at depth 0, and its reachable descendants are drawn beneath
        // it; later leftovers already visited are skipped.
        leftovers.Sort(siblingOrder);
        foreach (var leftover in leftovers) Walk(leftover);

        return rows;
    }

    // ------------------------------------------------------------------
    // Who a process is
    // ------------------------------------------------------------------

    /// <summary>
    /// The integrity a process's token reports, from its RID.
    /// </summary>
    /// <remarks>
    /// Boundaries run upward. A caller that instead walks them downward takes the
    /// first the value is at or above, so Medium Plus is *above* Medium and every
    /// Medium Plus process would be reported as Medium.
    /// </remarks>
    public static IntegrityLevel IntegrityFromRid(long rid) => rid switch
    {
        < 0 => IntegrityLevel.Unknown,
        < 0x1000 => IntegrityLevel.Untrusted,
        < 0x2000 => IntegrityLevel.Low,
        < 0x2100 => IntegrityLevel.Medium,
        < 0x30_00 => IntegrityLevel.MediumPlus,
        < 0x4000 => IntegrityLevel.High,
        < 0x5000 => IntegrityLevel.System,
        _ => IntegrityLevel.Protected,
    };

    /// <summary>
    /// Anything outside the named levels, including Unknown, reads as "Unknown".
    /// </summary>
    public static string IntegrityText(IntegrityLevel level) => level switch
    {
        IntegrityLevel.Untrusted => "Untrusted",
        IntegrityLevel.Low => "Low",
        IntegrityLevel.Medium => "Medium",
        IntegrityLevel.MediumPlus => "Medium plus",
        IntegrityLevel.High => "High (administrator)",
        IntegrityLevel.System => "System",
        IntegrityLevel.Protected => "Protected",
        _ => "Unknown",
    };

    // ------------------------------------------------------------------
    // Connections
    // ------------------------------------------------------------------

    /// <summary>
    /// A port from the network-order numbers the connection tables store it in.
    /// </summary>
    /// <remarks>
    /// The port sits in the low two bytes in network byte order; this swaps them.
    /// </remarks>
    public static int PortFromNetworkOrder(uint raw)
        => (int)(((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF));

    /// <summary>
    /// Whether an address is one another machine could plausibly reach, as against
    /// one that only means this machine or a private network.
    /// </summary>
    public static bool IsPublicAddress(IPAddress? address)
    {
        // Although the parameter is nullable, null throws rather than returning false.
        ArgumentNullException.ThrowIfNull(address);

        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return false;

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            // RFC 1918 private, loopback, link-local, shared address space,
            // multicast and reserved ranges are not public.
            var b = address.GetAddressBytes();
            if (b[0] is 0 or 10 or 127) return false;          // this host / RFC1918 / loopback
            if (b[0] == 169 && b[1] == 254) return false;      // APIPA link-local
            if (b[0] == 172 && b[1] is >= 16 and <= 31) return false;
            if (b[0] == 192 && b[1] == 168) return false;
            if (b[0] == 100 && b[1] is >= 64 and <= 127) return false; // RFC 6598 CGNAT
            if (b[0] >= 224) return false;                     // multicast and reserved
            return true;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // Any and None are the unbound and unset addresses, never a remote peer.
            if (address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.IPv6None)) return false;
            if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast) return false;

            // unique local, fc00::/7
            var b = address.GetAddressBytes();
            // Masking the low bit matches both fc and fd as the first byte.
            if ((b[0] & 0xFE) == 0xFC) return false;
            return true;
        }

        // Anything but IPv4 and IPv6 counts as not public.
        return false;   // an unknown address family is not something we can call public
    }

    /// <summary>
    /// "address:port" with an IPv6 address bracketed, and "*" when unbound.
    /// </summary>
    /// <remarks>
    /// Centralised so that every view rendering a process's ports produces the
    /// same text.
    /// </remarks>
    public static string Endpoint(IPAddress? address, int port)
    {
        // A null address means the socket is not bound to any particular one.
        if (address is null) return "*";
        // Mapped addresses are shown in dotted form without brackets, matching how IsPublicAddress
        // judges them.
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return address.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{address}]:{port}"
            : $"{address}:{port}";
    }

    /// <summary>
    /// Which folders a named Windows process belongs in.
    /// </summary>
    /// <remarks>
    /// Getting this list wrong produces a false positive rather than a missed one:
    /// a genuine <c>explorer.exe</c> is flagged by any check that does not know
    /// <c>SysWOW64</c> is one of its homes.
    /// </remarks>
    internal static IReadOnlyList<string> ExpectedFolders(string name, ProcessPathContext ctx)
    {
        // Matching is case-insensitive, so Explorer.EXE gets the same folders.
        if (name.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
            return new[] { ctx.WindowsDir, ctx.SysWow64 };

        if (name.Equals("svchost.exe", StringComparison.OrdinalIgnoreCase))
            return new[] { ctx.System32, ctx.SysWow64 };

        // Every other system name is expected only in System32, and a name outside the list still
        // returns that folder.
        return new[] { ctx.System32 };
    }

    static readonly string[] SystemNames =
    {
        "svchost.exe", "lsass.exe", "csrss.exe", "smss.exe", "wininit.exe",
        "winlogon.exe", "services.exe", "spoolsv.exe", "dwm.exe", "taskhostw.exe",
        "conhost.exe", "explorer.exe"
    };

    /// <summary>
    /// Whether a name is one Windows reserves for its own processes.
    /// </summary>
    /// <remarks>
    /// Case-insensitively, because NTFS compares names that way. Exact, not
    /// "looks like": telling a name that merely <em>resembles</em> one of these
    /// is <see cref="LookAlikeOf"/>'s job.
    /// </remarks>
    public static bool IsSystemName(string name)
        => SystemNames.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs the whole checklist for one process and returns what it found, worst first.
    /// </summary>
    /// <remarks>
    /// Flags an observation, never a verdict: every message is about what is true, and
    /// the severity says how much it is worth looking into. It does not say "malware",
    /// because most of the things it catches have an innocent explanation.
    /// <para>
    /// <paramref name="signature"/> is optional so a process can be checked without the
    /// caller reading anything from disk: pass what is already known, or nothing at all.
    /// </para>
    /// </remarks>
    public static IReadOnlyList<ProcessFlag> Flags(string name, string path, SignatureInfo? signature,
                                                    ProcessPathContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        var flags = new List<ProcessFlag>();
        // A missing or blank path skips every path-based check, including the signature ones.
        var file = NormalisePath(path);

        if (file is not null)
        {
            // A root path such as C:\ has no directory, and the empty folder then matches no
            // expected folder.
            var folder = Path.GetDirectoryName(file) ?? string.Empty;
            // Only the folder itself is compared, so a copy in a subfolder of System32 is still
            // flagged.
            if (IsSystemName(name) && !ExpectedFolders(name, ctx).Any(f => SameFolder(folder, f)))
            {
                flags.Add(new ProcessFlag(ProcessFlagKind.WrongFolderForName, FindingSeverity.Problem,
                    $"Has the name of a Windows process ({name.ToLowerInvariant()}) but runs from "
                    + $"{folder} instead of the Windows folder, so it is not the real one."));
            }

            // At most one location flag is added, the first rule that matches.
            if (Location(file, ctx) is { } location) flags.Add(location);

            // Only says something when the answer is actually known. A *wrong*
            // signature and *no* signature are different findings: one means the
            // file was altered, the other only that it is unsigned.
            if (signature is { Status: SignatureStatus.Invalid })
                flags.Add(new ProcessFlag(ProcessFlagKind.BadSignature, FindingSeverity.Problem,
                    "Its signature does not check out, so the file may have been changed since it was signed."));
            else if (signature is { Status: SignatureStatus.NotSigned })
                flags.Add(new ProcessFlag(ProcessFlagKind.Unsigned, FindingSeverity.Warning,
                    "It is not signed, so Windows cannot confirm who made it."));
        }

        // Independent of the path, so a process whose path is unknown still gets
        // the spelling check.
        var lookAlike = LookAlikeOf(name);
        // The spelling check runs whether or not a path is known.
        if (lookAlike is not null)
        {
            // A Microsoft-signed file already answered "is this the real one?", so
            // calling it "spelled differently" would be a false positive.
            if (signature?.IsMicrosoft != true)
                flags.Add(new ProcessFlag(ProcessFlagKind.LookAlikeName, FindingSeverity.Warning,
                    "Its name looks like the Windows process " + lookAlike + " but is spelled differently."));
        }

        // The sort is stable, so flags of equal severity keep the order they were added in.
        return flags.OrderByDescending(f => f.Severity).ToList();
    }

    // --- checklist rules ---------------------------------------------------

    /// <summary>
    /// Real names that are one edit away from a Windows process name and are
    /// therefore never reported as look-alikes.
    /// </summary>
    static readonly HashSet<string> KnownNearNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "taskhost.exe",   // taskhostw's real name before Windows 8
        "service.exe",    // services.exe lost an 's'
        "explore.exe",    // explorer.exe lost an 'r'
    };

    /// <summary>The same name without its <c>.exe</c>, which is what is compared.</summary>
    static string Stem(string name) =>
        name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    /// <summary>
    /// Which process, if any, this one is a look-alike of.
    /// </summary>
    /// <remarks>
    /// A look-alike is a name one edit away from one of <see cref="SystemNames"/>
    /// — <c>svch0st.exe</c>, <c>lsasss.exe</c>. Returns the name it was near, or
    /// <c>null</c> for a real Windows process name, a known near name, or no match.
    /// </remarks>
    public static string? LookAlikeOf(string name)
    {
        // Exact system names and the allowed near names are excluded before any distance is
        // computed.
        if (string.IsNullOrWhiteSpace(name) || IsSystemName(name) || KnownNearNames.Contains(name))
            return null;

        var candidate = Stem(name);

        foreach (var system in SystemNames)
        {
            var sys = Stem(system);
            // Every name in the list is currently at least five letters before .exe, so this only
            // guards future short entries.
            if (sys.Length < 5) continue;   // single-edit matching is unstable on short names
            // Only the candidate is lowercased; the list entries are already lowercase.
            if (EditDistanceIsOne(candidate.ToLowerInvariant(), sys)) return system;
        }
        return null;
    }

    /// <summary>
    /// True when the two strings are exactly one edit apart.
    /// </summary>
    /// <remarks>
    /// Substitution or adjacent transposition at equal length, or one deletion at a
    /// length difference of exactly 1. Adjacency is required so a name whose <em>two</em>
    /// letters differ is not flagged just because they happen to be in opposite order.
    /// Equal strings are not one edit apart.
    /// </remarks>
    internal static bool EditDistanceIsOne(string a, string b)
    {
        // Equal strings would otherwise reach the deletion branch with no difference found.
        if (a == b) return false;

        var lengthDiff = Math.Abs(a.Length - b.Length);
        if (lengthDiff > 1) return false;

        if (a.Length == b.Length)
        {
            // Substitution, or adjacent transposition. Not both: requiring the
            // transposition exception explicitly is what stops <c>abc</c> and
            // <c>adb</c> (substitution + transposition) reading as distance 1.
            var diffs = new List<int>();
            for (var i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) diffs.Add(i);
                // More than two differences can never be one edit, so the scan stops early.
                if (diffs.Count > 2) return false;
            }
            if (diffs.Count == 1) return true;
            return diffs.Count == 2
                && diffs[1] == diffs[0] + 1
                && a[diffs[0]] == b[diffs[1]] && a[diffs[1]] == b[diffs[0]];
        }

        // One deletion: the longer string equals the shorter with one character
        // removed somewhere. Equal strings never reach here.
        var shorter = a.Length < b.Length ? a : b;
        var longer = a.Length < b.Length ? b : a;

        for (var i = 0; i < shorter.Length; i++)
            if (shorter[i] != longer[i])
                return shorter[i..] == longer[(i + 1)..];

        // Every shared character matched, so the extra one is at the end.
        return true;
    }

    /// <summary>Trims, unifies separators and drops a <c>\\?\</c> prefix; null for an unusable path.</summary>
    public static string? NormalisePath(string? path)
    {
        // Null, empty and whitespace-only paths all give null.
        if (string.IsNullOrWhiteSpace(path)) return null;
        var p = path.Trim().Replace('/', '\\');
        // Drops the extended-length prefix so folder comparisons see ordinary drive paths.
        if (p.StartsWith(@"\\?\", StringComparison.Ordinal)) p = p[4..];
        return p;
    }

    /// <summary>True when <paramref name="path"/> is somewhere beneath <paramref name="folder"/>.</summary>
    internal static bool IsUnder(string path, string folder)
    {
        // Trailing separators are removed so C:\Windows and C:\Windows\ behave the same.
        var f = folder.TrimEnd('\\');
        // The added separator stops C:\WindowsX matching C:\Windows; an empty folder never
        // matches.
        return f.Length > 0 && path.StartsWith(f + "\\", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool SameFolder(string a, string b)
        => string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    static bool Is(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------------
    // Location checks (pure)
    // ------------------------------------------------------------------

    /// <summary>
    /// The location problem with a path, or null when it is in an ordinary place.
    /// </summary>
    /// <remarks>
    /// The flags are about *where* something runs from, not about the filename, so they are
    /// independent of every other check in this file.
    /// </remarks>
    internal static ProcessFlag? Location(string file, ProcessPathContext ctx)
    {
        var publicDir = ctx.PublicDir;
        if (!string.IsNullOrEmpty(publicDir) && IsUnder(file, publicDir))
            return new ProcessFlag(ProcessFlagKind.RunsFromPublic, FindingSeverity.Warning,
                "Runs from the Public folder, which every account on this PC can change.");

        // Empty temp entries are skipped, since an empty folder would otherwise match nothing
        // meaningful.
        if (IsUnder(file, Path.Combine(ctx.WindowsDir, "Temp")) || ctx.TempDirs.Any(t => t.Length > 0 && IsUnder(file, t)))
            return TempFlag();

        var rest = UnderProfiles(file, ctx);
        if (rest is null) return null;   // not under the profiles folder

        // Five segments means user, AppData, Local, Temp and at least a file name.
        if (rest.Length >= 5 && Is(rest[1], "AppData") && Is(rest[2], "Local") && Is(rest[3], "Temp")) return TempFlag();
        // Three segments means at least user, Downloads and a file, including subfolders of
        // Downloads.
        if (rest.Length >= 3 && Is(rest[1], "Downloads"))
            return new ProcessFlag(ProcessFlagKind.RunsFromDownloads, FindingSeverity.Warning,
                "Runs straight from the Downloads folder instead of being installed.");

        // Only straight under AppData, not inside a named program's own folder.
        if (rest.Length == 4 && Is(rest[1], "AppData")
            && (Is(rest[2], "Roaming") || Is(rest[2], "Local") || Is(rest[2], "LocalLow")))
            return new ProcessFlag(ProcessFlagKind.RunsFromAppDataRoot, FindingSeverity.Warning,
                $"Runs from the top of the {rest[2]} AppData folder rather than a program folder of its own, a place unwanted programs often use.");

        return null;

        ProcessFlag TempFlag() => new(ProcessFlagKind.RunsFromTemp, FindingSeverity.Warning,
            "Runs from a temporary folder, where programs are not normally installed.");
    }

    /// <summary>
    /// The path relative to the profiles folder, as segments; the first one is the
    /// profile's own folder.
    /// </summary>
    static string[]? UnderProfiles(string file, ProcessPathContext ctx)
    {
        // A path outside the profiles folder gives null, and the caller skips the profile rules.
        if (string.IsNullOrEmpty(ctx.ProfilesRoot) || !IsUnder(file, ctx.ProfilesRoot)) return null;
        // Skips the root and its separator, so the first segment is the profile folder.
        return file[(ctx.ProfilesRoot.TrimEnd('\\').Length + 1)..]
            .Split('\\', StringSplitOptions.RemoveEmptyEntries);
    }
}
