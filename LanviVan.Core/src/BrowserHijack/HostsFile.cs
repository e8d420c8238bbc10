using System.Net;
using System.Text;

namespace LanviVan.Core.BrowserHijack;

/// <summary>One entry of the hosts file, that names where a host name resolves to.</summary>
public sealed record HostsEntry(
    int Line,
    string Address,
    string Name,
    HostsConcern Concern,
    bool Blocks,
    string? Section)
{
    /// <summary>Why the entry matters, or null if it is an ordinary one.</summary>
    public string? Reason => Concern switch
    {
        HostsConcern.SecuritySite => Blocks
            ? "Blocks " + Name + ", a security company's site, so you cannot download a cleaner from it."
            : $"Sends {Name}, a security company's site, to another server ({Address}).",
        HostsConcern.UpdateSite => Blocks
            ? "Blocks " + Name + ", which Windows or Microsoft Defender uses for updates."
            : $"Sends {Name}, which Windows or Microsoft Defender uses for updates, to another server ({Address}).",
        HostsConcern.SearchSite => Blocks
            ? "Blocks the search engine " + Name + "."
            : $"Sends the search engine {Name} to another server ({Address}), which is how a fake search page takes its place.",
        _ => null,
    };
}

/// <summary>The entries of a hosts file, and the ones that name something about security.</summary>
public sealed record HostsReport(IReadOnlyList<HostsEntry> Entries)
{
    /// <summary>
    /// Every entry that names a security, update or search site, whether it blocks the site or
    /// sends it elsewhere; the list is built again on each read.
    /// </summary>
    public IReadOnlyList<HostsEntry> Problems =>
        Entries.Where(e => e.Concern != HostsConcern.None).ToList();

    /// <summary>
    /// Entries that name none of the known sites. Together with Problems this covers every entry
    /// exactly once.
    /// </summary>
    public IReadOnlyList<HostsEntry> Ordinary =>
        Entries.Where(e => e.Concern == HostsConcern.None).ToList();
}

/// <summary>Reads, edits and writes the hosts file.</summary>
/// <remarks>
/// Lines are split with their endings kept, so that a line that is left alone
/// goes back exactly as it was read — the ending of the line and all.
/// </remarks>
public static class HostsFile
{
    /// <summary>
    /// The blocks software leaves in the file, each between a marker that
    /// opens it and one that closes it, with the program that wrote it.
    /// </summary>
    private static readonly (string open, string close, string program)[] Sections =
    [
        ("# TailscaleHostsSectionStart", "# TailscaleHostsSectionEnd", "Tailscale"),
        ("# Added by Docker Desktop", "# End of section", "Docker Desktop"),
        ("# Hyper-V", "# End Hyper-V", "Hyper-V"),
    ];

    /// <summary>
    /// Splits only on '\n', so a "\r\n" pair stays with its line and a lone '\r' does not end one.
    /// For "a\r\nb" this gives "a\r\n" and "b". An empty text gives no lines, and a last line with
    /// no ending is still kept.
    /// </summary>
    internal static List<string> SplitKeepingEndings(string text)
    {
        List<string> lines = [];
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                lines.Add(text[start..(i + 1)]);
                start = i + 1;
            }
        }
        // Keeps a last line that has no newline after it.
        if (start < text.Length)
            lines.Add(text[start..]);
        return lines;
    }

    /// <summary>The address the line names and the names it gives it, none if it names nothing.</summary>
    internal static (string? address, IReadOnlyList<string> names) Parse(string line)
    {
        // Everything from the first '#' on is a comment, so names written after it are not
        // counted.
        string text = line.TrimEnd('\r', '\n');
        int comment = text.IndexOf('#');
        if (comment >= 0)
            text = text[..comment];
        string[] fields = text.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        // A line needs an address and at least one name. A lone word, a blank line or a comment
        // gives no address at all.
        return fields.Length < 2
            ? ((string?)null, Array.Empty<string>())
            : (fields[0], fields.Skip(1).ToList());
    }

    /// <summary>The hosts file's text.</summary>
    public static HostsReport Read(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        List<HostsEntry> entries = [];
        string? section = null;
        List<string> lines = SplitKeepingEndings(text);

        // Line numbers start at zero and are the indexes RemoveEntries looks up, so both must
        // split the text the same way.
        for (int n = 0; n < lines.Count; n++)
        {
            string t = lines[n].Trim();
            // The markers are checked before the line is parsed, so a marker line has no entry of
            // its own. A close marker only ends the section its own program opened.
            foreach ((string open, string close, string program) in Sections)
            {
                if (t.StartsWith(open, StringComparison.OrdinalIgnoreCase))
                    section = program;
                else if (section == program && t.StartsWith(close, StringComparison.OrdinalIgnoreCase))
                    section = null;
            }

            (string? address, IReadOnlyList<string> names) = Parse(lines[n]);
            if (address is null)
                continue;
            foreach (string name in names)
            {
                // The localhost line is skipped only when its address is a loopback one. Localhost
                // sent anywhere else is still reported.
                if (IsWindowsDefault(address, name))
                    continue;
                // The same address is tested for every name on the line.
                bool blocks = IsBlockAddress(address);
                entries.Add(new HostsEntry(
                    Line: n,
                    Address: address,
                    Name: name.ToLowerInvariant(),
                    Concern: ConcernFor(name),
                    Blocks: blocks,
                    Section: section));
            }
        }
        return new HostsReport(entries);
    }

    /// <summary>Whether the entry is the localhost one Windows ships with, which is not reported.</summary>
    internal static bool IsWindowsDefault(string address, string name)
        => name.Equals("localhost", StringComparison.OrdinalIgnoreCase) && IsLoopback(address);

    /// <summary>
    /// An address that does not parse as an IP address never counts as loopback.
    /// </summary>
    private static bool IsLoopback(string address)
        => IPAddress.TryParse(address, out IPAddress? ip) && IPAddress.IsLoopback(ip);

    /// <summary>Whether the address leads nowhere, which is how most blocks send the name away.</summary>
    internal static bool IsBlockAddress(string address)
    {
        // An address that does not parse counts as a redirect, not a block.
        if (!IPAddress.TryParse(address, out IPAddress? ip))
            return false;
        return IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any);
    }

    internal static HostsConcern ConcernFor(string name)
    {
        // Matches the name the same way whatever its case and with or without a trailing dot. The
        // order of the checks decides when a name fits more than one list: security first, then
        // update, then search.
        string host = name.Trim().TrimEnd('.').ToLowerInvariant();
        if (KnownSites.IsSecuritySite(host)) return HostsConcern.SecuritySite;
        if (KnownSites.IsUpdateSite(host)) return HostsConcern.UpdateSite;
        if (KnownSites.SearchEngineName(host) is not null) return HostsConcern.SearchSite;
        return HostsConcern.None;
    }

    /// <summary>
    /// The file's text with the names named taken out of the lines that gave them.
    /// A line with several names in it is rewritten with the rest of them in it,
    /// and one with none left in it is taken out whole.
    /// </summary>
    public static string RemoveEntries(string text, IEnumerable<(int line, string name)> remove)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Names are grouped by the line index Read gave them, and are matched without regard to
        // case. Duplicate requests collapse into one.
        Dictionary<int, HashSet<string>> byLine = remove
            .GroupBy(r => r.line)
            .ToDictionary(g => g.Key, g => g.Select(r => r.name).ToHashSet(StringComparer.OrdinalIgnoreCase));

        List<string> lines = SplitKeepingEndings(text);
        StringBuilder result = new(text.Length);
        for (int n = 0; n < lines.Count; n++)
        {
            // A line with nothing to remove is copied as it is, ending and all.
            if (!byLine.TryGetValue(n, out HashSet<string>? names))
            {
                result.Append(lines[n]);
                continue;
            }
            (string? address, IReadOnlyList<string> all) = Parse(lines[n]);
            List<string> kept = all.Where(name => !names.Contains(name)).ToList();
            // A line left with all its names, or one that is not an entry, goes back unchanged.
            if (address is null || kept.Count == all.Count)
            {
                result.Append(lines[n]);
                continue;
            }
            // With no names left, the whole line is dropped, its ending too.
            if (kept.Count == 0)
                continue;

            // The line keeps its own ending. A last line that had no ending gets none.
            string ending = lines[n].EndsWith("\r\n", StringComparison.Ordinal) ? "\r\n"
                : lines[n].EndsWith('\n') ? "\n" : "";
            string body = lines[n].TrimEnd('\r', '\n');
            int comment = body.IndexOf('#');
            // The original spacing and the address field are not kept. The line is rebuilt as the
            // address, a tab, the kept names and then any comment.
            string tail = comment >= 0 ? " " + body[comment..] : "";
            result.Append(address).Append('\t').Append(string.Join(' ', kept)).Append(tail).Append(ending);
        }
        return result.ToString();
    }
}
