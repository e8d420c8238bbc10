/*
 * Defines result holders for startup-source collection and builds the Windows directory list for
 * this computer. ForThisComputer finds the Windows folder and System32, then adds fixed tool
 * subfolders, then machine PATH entries, skipping entries already in the list.
 */
namespace LanviVan.Core.DeepStartup;

/// <summary>Collected source rows, diagnostics, and per-collector counts.</summary>
public sealed class SourceResult
{
    public List<AutorunItem> Items { get; } = [];
    public List<string> Warnings { get; } = [];
    /// <summary>
    /// Keys ignore case, so counts recorded under names differing only in case add to one entry.
    /// </summary>
    public Dictionary<string, int> Counts { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Browser profile and extension counts with flagged extensions.</summary>
public sealed record BrowserSummary(int Profiles, int Extensions, IReadOnlyList<(Platform.BrowserExtension Extension, string Detail)> Flagged);

/// <summary>Windows directories and search paths of this computer.</summary>
public sealed record AutorunPaths(string WindowsDirectory, string System32, IReadOnlyList<string> SearchDirectories)
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static AutorunPaths ForThisComputer()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // An empty folder path falls back to SystemRoot, then to the literal default.
        if (string.IsNullOrWhiteSpace(windows))
            windows = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
        var system32 = Environment.SystemDirectory;
        // These fixed directories come first, so they stay ahead of every PATH entry in list
        // order.
        var searchDirs = new List<string> { system32, windows, Path.Combine(system32, "Wbem"), Path.Combine(system32, @"WindowsPowerShell\v1.0") };
        // Only the machine-level PATH is read; if it is unset, the loop body never runs.
        foreach (var p in (Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? string.Empty)
            .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // Surrounding quotes are removed before expansion, so a quoted entry with variables
            // still expands.
            var expanded = Environment.ExpandEnvironmentVariables(p.Trim('"'));
            // Duplicates are compared after expansion and ignoring case, but forms such as a
            // trailing backslash still count as different.
            if (!searchDirs.Contains(expanded, StringComparer.OrdinalIgnoreCase)) searchDirs.Add(expanded);
        }
        return new AutorunPaths(windows, system32, searchDirs);
    }
}
