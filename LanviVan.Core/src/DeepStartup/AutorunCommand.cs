namespace LanviVan.Core.DeepStartup;

/// <summary>
/// Works out which file a startup command actually runs, and whether that file
/// is something humans normally interact with. Pure string and path handling,
/// so it can be tested without Windows.
///
/// Startup commands are messy by tradition: they are quoted inconsistently,
/// carry arguments, use %SystemRoot%, and are sometimes registry syscall paths
/// (\??\C:\...).
/// </summary>
public static class AutorunCommand
{
    /// <summary>
    /// A bare file name is compared here, so a full path must go through SafeFileName first;
    /// lookups ignore case, so CMD.EXE matches.
    /// </summary>
    public static readonly IReadOnlySet<string> ScriptHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "powershell.exe",
        "pwsh.exe",
        "cmd.exe",
        "wscript.exe",
        "cscript.exe",
        "mshta.exe",
        "rundll32.exe",
        "regsvr32.exe",
    };

    /// <summary>
    /// Resolve a command into the executable it launches and its arguments.
    /// Returns <see cref="ResolvedCommand.None"/> when the command is blank.
    /// </summary>
    /// <param name="command">The raw command as it appears in the registry or task definition.</param>
    /// <param name="fileExists">How to ask the system whether a path exists. Injected so tests do not touch the disk.</param>
    /// <param name="searchDirectories">Directories to look in when the command names a file by bare name.</param>
    /// <param name="defaultExtension">Extension to try when a name has none, for example calc becomes calc.exe.</param>
    /// <param name="expand">How to expand %SystemRoot% and similar. Defaults to the platform.</param>
    public static ResolvedCommand Resolve(
        string command,
        Func<string, bool> fileExists,
        IReadOnlyList<string> searchDirectories,
        string windowsDirectory,
        string defaultExtension = ".exe",
        Func<string, string>? expand = null)
    {
        // Only these two are checked. A null command falls to the blank check below, and
        // windowsDirectory is only read by NormalizePath.
        ArgumentNullException.ThrowIfNull(fileExists);
        ArgumentNullException.ThrowIfNull(searchDirectories);

        if (string.IsNullOrWhiteSpace(command))
        {
            return ResolvedCommand.None;
        }

        // The expansion runs before the quote check, so a variable that expands to a quoted path
        // is parsed as quoted.
        expand ??= Environment.ExpandEnvironmentVariables;
        var text = expand(command.Trim()).Trim();
        // A command can expand to nothing, for example a lone variable that the expander maps to
        // an empty string. That counts as blank too.
        if (text.Length == 0)
        {
            return ResolvedCommand.None;
        }

        string executablePart;
        string arguments;

        if (text[0] == '"')
        {
            // The search starts at 1 so that the opening quote is not found as its own closing
            // quote.
            var close = text.IndexOf('"', 1);
            if (close < 0)
            {
                // An unterminated quote is the whole remainder.
                executablePart = text[1..];
                arguments = string.Empty;
            }
            else
            {
                executablePart = text[1..close];
                arguments = text[(close + 1)..].Trim();
            }

            // Only the quoted path is normalized here. Normalizing the whole line could strip a
            // prefix that belongs to the arguments.
            executablePart = NormalizePath(executablePart, windowsDirectory);
            // Arguments after the closing quote are kept as written.
        }
        else
        {
            // The whole line is normalized before it is split, because a \??\ or \SystemRoot\
            // prefix sits at the front, on the program.
            text = NormalizePath(text, windowsDirectory);

            // An unquoted path containing spaces is indistinguishable from
            // "path plus arguments". Ask the file system, which knows.
            (executablePart, arguments) = SplitUnquoted(text, fileExists, defaultExtension);
        }

        // Quotes with nothing inside, as in "" -x, leave an empty program. The result then has no
        // path but keeps its arguments.
        executablePart = executablePart.Trim();
        if (executablePart.Length == 0)
        {
            return new ResolvedCommand(null, false, arguments);
        }

        // A relative or bare name is tried in each search directory in order, and the first match
        // wins. The exact name is tried before the one with defaultExtension added.
        if (!IsRooted(executablePart))
        {
            foreach (var directory in searchDirectories)
            {
                if (string.IsNullOrWhiteSpace(directory))
                {
                    continue;
                }

                var candidate = SafeCombine(directory, executablePart);
                if (candidate is null)
                {
                    continue;
                }

                if (fileExists(candidate))
                {
                    return new ResolvedCommand(candidate, true, arguments);
                }

                // For example, calc in C:\Windows\System32 is first tried as ...\System32\calc and
                // then as ...\System32\calc.exe.
                if (!HasExtension(executablePart) && fileExists(candidate + defaultExtension))
                {
                    return new ResolvedCommand(candidate + defaultExtension, true, arguments);
                }
            }

            // Not found, but report what was asked for rather than nothing, so
            // the report can still say "this runs something that is missing".
            return new ResolvedCommand(executablePart, false, arguments);
        }

        // The path is rooted, so the file is checked as written. No search directory is tried.
        if (fileExists(executablePart))
        {
            return new ResolvedCommand(executablePart, true, arguments);
        }

        if (!HasExtension(executablePart) && fileExists(executablePart + defaultExtension))
        {
            return new ResolvedCommand(executablePart + defaultExtension, true, arguments);
        }

        return new ResolvedCommand(executablePart, false, arguments);
    }

    /// <summary>
    /// An unquoted path with spaces is genuinely ambiguous, and trying to split it by
    /// guessing at spaces gets it wrong half the time. Ask the file system instead:
    /// the shortest leading part of the string that names a real file is the program,
    /// the rest is its arguments.
    /// </summary>
    private static (string Executable, string Arguments) SplitUnquoted(
        string text,
        Func<string, bool> fileExists,
        string defaultExtension)
    {
        // Splitting on single spaces keeps empty words, so a double space survives the join and
        // the exact spacing of a path is rebuilt.
        var words = text.Split(' ');

        // Shortest first: for C:\Program Files\App\app.exe -x, the text "C:\Program" is tried,
        // then "C:\Program Files\App\app.exe", which exists, so -x becomes the arguments.
        for (var take = 1; take <= words.Length; take++)
        {
            var candidate = string.Join(' ', words.Take(take));
            if (candidate.Length == 0)
            {
                continue;
            }

            var remaining = string.Join(' ', words.Skip(take)).Trim();

            // Only rooted candidates reach the file system. Bare names fall through to the
            // fallbacks below.
            if (IsRooted(candidate))
            {
                if (fileExists(candidate))
                {
                    return (candidate, remaining);
                }

                if (!HasExtension(candidate) && fileExists(candidate + defaultExtension))
                {
                    return (candidate + defaultExtension, remaining);
                }
            }
        }

        // Nothing existed. Cut at the extension instead, so a missing tool still reports
        // as the program it tried to run rather than as the whole command line.
        if (IsRooted(text))
        {
            var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            while (exe >= 0)
            {
                var end = exe + 4;
                // Only an .exe that ends a word counts, so C:\a.exe.bak\b.exe is cut after b.exe
                // and not inside a.exe.bak.
                if (end == text.Length || text[end] == ' ')
                {
                    return (text[..end], text[end..].Trim());
                }
                exe = text.IndexOf(".exe", end, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Last resort, no extension to anchor on.
        var firstSpace = text.IndexOf(' ');
        // For example, "foo -bar" gives the program "foo" and the arguments "-bar".
        return firstSpace < 0 ? (text, string.Empty) : (text[..firstSpace], text[(firstSpace + 1)..].Trim());
    }

    /// <summary>
    /// Turn a registry-style path into an ordinary one: the \??\ and \\?\ prefixes are dropped,
    /// and paths starting with \SystemRoot\, System32\ or SysWOW64\ are placed under the Windows folder.
    /// </summary>
    public static string NormalizePath(string raw, string windowsDirectory)
    {
        ArgumentNullException.ThrowIfNull(raw);

        var text = raw.Trim();

        // Registry syscall paths: \??\C:\... and the device form \\?\C:\...
        if (text.StartsWith("\\??\\", StringComparison.Ordinal) || text.StartsWith("\\\\?\\", StringComparison.Ordinal))
        {
            // Both prefixes are four characters, so C:\... is left.
            text = text[4..];
        }

        if (text.StartsWith("\\SystemRoot\\", StringComparison.OrdinalIgnoreCase))
        {
            // 12 is the length of \SystemRoot\. For example, \SystemRoot\System32\x.sys with
            // C:\Windows gives C:\Windows\System32\x.sys.
            return Path.Combine(windowsDirectory, text[12..]);
        }

        // A relative System32\ or SysWOW64\ path is read as relative to the Windows folder, not to
        // the current directory.
        if (text.StartsWith("System32\\", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("SysWOW64\\", StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(windowsDirectory, text);
        }

        return text;
    }

    /// <summary>
    /// The library a rundll32 command names, taken from its arguments, for the
    /// <c>rundll32 &lt;dll&gt;,&lt;Export&gt;</c> form. Returns null when no library is named:
    /// a blank line, a javascript:, vbscript: or URL target, a {GUID}, or nothing but switches.
    /// </summary>
    public static string? Rundll32Target(string? arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments))
        {
            return null;
        }

        var text = arguments.Trim();

        // These checks run before the switches are skipped, so a script target anywhere in the
        // arguments gives null.
        if (text.Contains("javascript:", StringComparison.OrdinalIgnoreCase)
            || text.Contains("vbscript:", StringComparison.OrdinalIgnoreCase)
            || text.Contains("://", StringComparison.Ordinal))
        {
            // A scripted or remote target names no library.
            return null;
        }

        // Skip leading switches until the part that names a library.
        while (text.Length > 1 && (text[0] == '/' || text[0] == '-'))
        {
            var space = text.IndexOf(' ');
            if (space < 0)
            {
                return null;
            }
            text = text[(space + 1)..].TrimStart();
        }

        if (text.Length == 0 || text[0] == '{')
        {
            // {GUID} COM activation, not a library being launched.
            return null;
        }

        string library;
        if (text[0] == '"')
        {
            var close = text.IndexOf('"', 1);
            // For an unterminated quote, the library is the rest of the text.
            library = close < 0 ? text[1..] : text.Substring(1, close - 1);
        }
        else
        {
            var comma = text.IndexOf(',');
            var space = text.IndexOf(' ');
            // A comma wins over a space even when the space comes first. For example, "a
            // b.dll,Run" gives "a b.dll".
            var end = comma >= 0 ? comma : space;
            library = end < 0 ? text : text[..end];
        }

        // This removes a trailing comma left by text such as "x.dll ,Run".
        library = library.Trim().TrimEnd(',').Trim();
        return library.Length == 0 ? null : library;
    }

    /// <summary>
    /// Pull the command apart from a RunOnceEx value, whose fields are separated by '|'.
    /// A value without '|' is the command itself. With an empty first field, the command is
    /// whatever follows the second field, or the second field when nothing follows it.
    /// </summary>
    public static (string Command, bool RunInSafeMode) RunOnceExCommand(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        if (!raw.Contains('|'))
        {
            return (raw.Trim(), false);
        }

        // The first field holds the command when it is not empty, and the entry is then reported
        // as RunInSafeMode true.
        var parts = raw.Split('|');
        if (parts[0].Trim().Length == 0)
        {
            // Nothing after the second field: take the second field rather than an empty command.
            var afterSafeMode = string.Join('|', parts.Skip(2)).Trim();
            if (afterSafeMode.Length == 0)
            {
                afterSafeMode = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            }
            return (afterSafeMode, false);
        }

        // For example, "cmd.exe /c x|y" gives ("cmd.exe /c x", true), and the text after the first
        // '|' is dropped.
        return (parts[0].Trim(), true);
    }

    public static bool IsScriptHost(string? path) =>
        !string.IsNullOrWhiteSpace(path) && ScriptHosts.Contains(SafeFileName(path));

    public static string SafeFileName(string path)
    {
        try
        {
            // Quotes are stripped so that "C:\x\cmd.exe" still yields cmd.exe.
            return Path.GetFileName(path.Trim().Trim('"'));
        }
        catch (ArgumentException)
        {
            // If the path cannot be parsed, the whole input is returned, which will not match a
            // script host name.
            return path;
        }
    }

    // A drive letter followed by ":\", or a UNC path.
    private static bool IsRooted(string path)
    {
        try
        {
            // && binds tighter than ||, so this reads as (drive form) or (UNC form). C:foo and
            // \foo are not rooted.
            return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\'
                || path.StartsWith("\\\\", StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool HasExtension(string path)
    {
        // Only the final segment counts. "calc" has none, ".hidden" has none, and a
        // dot in an earlier folder is not an extension at all.
        var name = SafeFileName(path);
        var dot = name.LastIndexOf('.');
        // dot > 0 rules out ".hidden", and dot < Length - 1 rules out a trailing "name.".
        return dot > 0 && dot < name.Length - 1;
    }

    private static string? SafeCombine(string directory, string name)
    {
        try
        {
            return Path.Combine(directory, name);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
