using System.Management;

namespace LanviVan.Core.Platform;

/// Reads the security products that have registered themselves with Windows Security Center.
/// This is the same source Windows Security itself uses. Nothing in this class changes any
/// product's state.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class SecurityCenter
{
    internal const string Namespace = @"root\SecurityCenter2";

    /// Reads one security domain. The three classes share a schema but have no common interface,
    /// so the class name comes in as text and only fields every class has are read.
    internal static IReadOnlyList<Row>? TryRead(
        string productClass,
        LanviVan.Core.Logging.ActionLogger logger, string moduleId)
    {
        // The class name is pasted into the query, so only a plain WMI class name is accepted.
        if (string.IsNullOrEmpty(productClass) || !productClass.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
            return null;

        // A null from TryQuery means the query failed, and it is passed on as null so callers can
        // tell "could not read" apart from "no products registered", which is an empty list.
        var rows = CimQuery.TryQuery(
            $"SELECT displayName, productState, pathToSignedProductExe, pathToSignedReportingExe FROM {productClass}",
            logger, moduleId, ns: Namespace);
        if (rows == null) return null;

        var result = new List<Row>();
        foreach (var row in rows)
        {
            var name = CimQuery.GetString(row, "displayName");
            // Rows without a display name are dropped, so the result can be shorter than what WMI
            // returned.
            if (string.IsNullOrWhiteSpace(name)) continue;

            var product = CimQuery.GetString(row, "pathToSignedProductExe");
            var reporting = CimQuery.GetString(row, "pathToSignedReportingExe");
            // A missing productState becomes 0. IsEnabled and IsUpToDate return null for 0 or
            // less, so such a row reads as unknown, not as off.
            var state = CimQuery.GetInt32(row, "productState") ?? 0;

            result.Add(new Row(
                Name: name,
                State: state,
                ProgramFound: ProgramFound(new[] { product, reporting }),
                // Microsoft's stock engine registers its product path with a "windowsdefender:" prefix.
                IsMicrosoft: product?.StartsWith("windowsdefender:", StringComparison.OrdinalIgnoreCase) == true));
        }
        return result;
    }

    /// Folders that security products registered their files in. Collected across all three
    /// Security Center classes, because a standalone firewall (Malwarebytes, ESET, ...) registers
    /// under FirewallProduct and its folder never appears under AntiVirusProduct.
    internal static IReadOnlyList<string> ProductFolders(LanviVan.Core.Logging.ActionLogger logger, string moduleId)
    {
        var folders = new List<string>();
        // These class names are fixed literals, so they skip the character check that TryRead
        // applies to caller-supplied names.
        foreach (var cls in new[] { "AntiVirusProduct", "AntiSpywareProduct", "FirewallProduct" })
        {
            var rows = CimQuery.TryQuery(
                $"SELECT pathToSignedProductExe, pathToSignedReportingExe FROM {cls}",
                logger, moduleId, ns: Namespace);
            // A class that fails to query is skipped so the other classes still contribute
            // folders.
            if (rows == null) continue;
            foreach (var row in rows)
                foreach (var raw in new[] { CimQuery.GetString(row, "pathToSignedProductExe"), CimQuery.GetString(row, "pathToSignedReportingExe") })
                {
                    var full = NormalizePath(raw);
                    var folder = full == null ? null : VendorFolder(Path.GetDirectoryName(full));
                    // Folders are de-duplicated ignoring case and keep the order they were first
                    // seen in, because the product and reporting paths usually share one vendor
                    // folder.
                    if (folder != null && !folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                        folders.Add(folder);
                }
        }
        return folders;
    }

    /// The folder under Program Files or ProgramData that an executable lives in, so
    /// "C:\Program Files\Avira\Avira Security\avgagent.exe" gives "C:\Program Files\Avira".
    /// A path that isn't under one of these roots comes back as it is, unless it is a drive root.
    internal static string? VendorFolder(string? folder, IReadOnlyList<string>? roots = null)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        roots ??= new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        };
        // Trailing backslashes are trimmed on both sides so "C:\Program Files\" and "C:\Program
        // Files" compare equal.
        var trimmed = folder.TrimEnd('\\');
        foreach (var rawRoot in roots.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.TrimEnd('\\')))
        {
            // The root is matched with a separator appended so "C:\Program FilesX\..." does not
            // count as being under "C:\Program Files".
            if (trimmed.StartsWith(rawRoot + "\\", StringComparison.OrdinalIgnoreCase))
            {
                // For root "C:\Program Files" and folder "C:\Program Files\Avira\Avira Security",
                // the remainder "Avira\Avira Security" gives "Avira". A doubled separator right
                // after the root leaves an empty first segment, and that returns null.
                var first = trimmed[(rawRoot.Length + 1)..].Split('\\')[0];
                return first.Length == 0 ? null : rawRoot + "\\" + first;
            }
        }
        // A drive root ("C:") is not a valid product folder to report; nothing real ships its
        // engine on the bare drive, and an empty or root path must not be surfaced.
        if (Path.GetPathRoot(trimmed)?.TrimEnd('\\').Equals(trimmed, StringComparison.OrdinalIgnoreCase) == true)
            return null;
        return trimmed;
    }

    /// productState's middle byte is 00 or 01 off, 10 or 11 on.
    /// Reserved values decline to answer rather than guess.
    internal static bool? IsEnabled(int productState) =>
        productState <= 0 ? null : (productState >> 8 & 0xFF) switch
        {
            0x00 or 0x01 => false,
            0x10 or 0x11 => true,
            _ => null,
        };

    /// productState's last byte is 00 up to date, 10 out of date.
    internal static bool? IsUpToDate(int productState) =>
        productState <= 0 ? null : (productState & 0xFF) switch
        {
            0x00 => true,
            0x10 => false,
            _ => null,
        };

    /// Whether any of the product's registered paths exists. Any existing path is enough, since
    /// Security Center sometimes stores the real path in one field and a placeholder in the other.
    /// When none exists, the files may be removed or only partly updated, which reads as damage
    /// too, so the caller treats false as software that is not fully in place. null means none of
    /// the stored paths could be checked. The probe is injectable so callers and tests can check
    /// a known path instead of the disk.
    internal static bool? ProgramFound(IEnumerable<string?> registeredPaths,
        Func<string, bool?>? probe = null)
    {
        probe ??= ProbeFile;
        // Every non-blank path yields true, false or null. Blank paths are dropped, so a product
        // with no paths at all gives an empty list and ends as null.
        var answers = registeredPaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            // An unusable path is not evidence either way, so it must not count as a negative answer.
            .Select(p => NormalizePath(p!) is { } normalized ? probe(normalized) : null)
            .ToList();
        // A single true wins over any number of false or null answers.
        if (answers.Any(a => a == true)) return true;
        // These products are updated in place, and an update can be cut off midway, leaving the
        // registration in place but some of the engine's files gone or displaced. That is real
        // damage, the same kind Windows Security reports, so an engine with no registered file
        // present is not fully in place even when some product still runs.
        if (answers.Count > 0 && answers.All(a => a == false)) return false;
        return null;
    }

    /// A usable absolute path. These registrations sometimes carry variables or UNC paths, and only
    /// a clean local LOCATION is worth probing; a full path to a missing file still counts. It
    /// deliberately admits queries and wildcards, because the caller matches whole product folders
    /// by pattern and a query it cannot fully parse answers "unknown" rather than "missing".
    internal static string? NormalizePath(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Variables are expanded before quotes are stripped, and the text is trimmed again after
        // each step, so a value like "%ProgramFiles%\x.exe" with surrounding quotes and spaces
        // still ends up clean.
        var expanded = Environment.ExpandEnvironmentVariables(raw.Trim()).Trim().Trim('"').Trim();
        if (expanded.Length == 0) return null;
        // A '%' left after expansion means a variable that did not resolve, and probing it would
        // test a literal folder name.
        if (expanded.Contains('%')) return null;
        if (expanded.Contains("://", StringComparison.Ordinal)) return null;
        if (expanded.StartsWith(@"\\", StringComparison.Ordinal) || expanded.StartsWith("//", StringComparison.Ordinal)) return null;
        if (expanded.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return null; // control chars and embedded nulls
        // Relative paths are rejected because GetFullPath would resolve them against the process's
        // current directory.
        try { return Path.IsPathFullyQualified(expanded) ? Path.GetFullPath(expanded) : null; }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException) { return null; }
    }

    internal static bool? ProbeFile(string path)
    {
        try
        {
            if (File.Exists(path)) return true;
            // When the file itself is missing, walk up to the nearest existing folder and look there
            // for an entry named like the missing part. If one exists the answer is unknown rather
            // than absent; only when there is none is the file reported absent, so an unusual layout
            // never turns a healthy engine into a false "missing".
            var partial = path;
            // For "C:\A\B\c.exe" with only "C:\A" present, the walk stops at "C:\A" and searches
            // it for "B".
            var partialDir = Path.GetDirectoryName(partial);
            while (!string.IsNullOrEmpty(partialDir))
            {
                if (Directory.Exists(partialDir))
                {
                    var leaf = Path.GetFileName(partial);
                    if (string.IsNullOrEmpty(leaf)) return null;
                    // The leaf is passed as a search pattern, so any '*' or '?' in it matches by
                    // pattern and does not compare literally.
                    return Directory.EnumerateFileSystemEntries(partialDir, leaf).Any() ? null : false;
                }
                partial = partialDir;
                partialDir = Path.GetDirectoryName(partial);
            }
            // This is reached when no ancestor folder exists at all, not even the drive root, so
            // nothing can be said about the file.
            return null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return null;
        }
    }

    internal sealed record Row(string Name, int State, bool? ProgramFound, bool IsMicrosoft);
}
