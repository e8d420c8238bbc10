using System.Text.RegularExpressions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.DeepStartup;

/// <summary>
/// The folders any account or program can write to, and the reason to give when
/// an autorun runs from one. Pure string handling, so it is testable without any
/// Windows machinery.
/// </summary>
public sealed class WritableFolders
{
    /// <summary>
    /// An instance with no roots, so only the built-in Temp and Downloads patterns and nothing for
    /// ProgramData can match.
    /// </summary>
    public static readonly WritableFolders Empty = new([], [], [], null);

    private readonly List<string> _temp;
    private readonly List<string> _downloads;
    private readonly List<string> _public;
    private readonly string? _programData;

    public WritableFolders(
        IEnumerable<string> tempRoots,
        IEnumerable<string> downloadRoots,
        IEnumerable<string> publicRoots,
        string? programData)
    {
        _temp = Clean(tempRoots);
        _downloads = Clean(downloadRoots);
        _public = Clean(publicRoots);
        // Trailing backslashes are removed from every root so that IsUnder can add exactly one
        // back.
        _programData = string.IsNullOrWhiteSpace(programData) ? null : programData.TrimEnd('\\');
    }

    private static List<string> Clean(IEnumerable<string> roots)
        => roots.Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.TrimEnd('\\'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

    /// <summary>A short reason, or null if it is not running from somewhere writable.</summary>
    public string? Reason(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var full = path.Trim().Trim('"');

        // The fixed \AppData\Local\Temp\ check catches another account's temp folder even when no
        // root was passed for it.
        if (_temp.Any(root => IsUnder(full, root)) || full.Contains(@"\AppData\Local\Temp\", StringComparison.OrdinalIgnoreCase))
        {
            return "It runs from a temporary folder, where installed programs do not live.";
        }

        if (_downloads.Any(root => IsUnder(full, root)) || AnyUsersDownloads.IsMatch(full))
        {
            return "It runs from a Downloads folder, so it was never properly installed.";
        }

        if (_public.Any(root => IsUnder(full, root)))
        {
            return "It runs from the Public folder, which every account on this computer can change.";
        }

        // Only files directly inside ProgramData are flagged. C:\ProgramData\Vendor\app.exe is
        // not.
        if (_programData is not null)
        {
            var directory = SafeDirectory(full);
            if (directory is not null
                && directory.TrimEnd('\\').Equals(_programData, StringComparison.OrdinalIgnoreCase))
            {
                return "It sits loose in the ProgramData folder, which any account can add files to.";
            }
        }


        return null;
    }

    /// <summary>
    /// Every account's Downloads folder, not only the roots that were passed in.
    /// </summary>
    private static readonly Regex AnyUsersDownloads = new(
        @"^[A-Za-z]:\\Users\\[^\\]+\\Downloads\\",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The separator is added so that C:\Temp2\x is not treated as under C:\Temp.
    /// </summary>
    private static bool IsUnder(string path, string root)
        => path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);

    private static string? SafeDirectory(string path)
    {
        try
        {
            return Path.GetDirectoryName(path);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}

public static class AutorunRules
{
    /// <summary>
    /// A command that reads as hidden or downloaded-and-run, and the WHY.
    /// Pure text: the command already held exactly what would launch it,
    /// whether a registry value, a service imagePath, or a task Exec.
    /// </summary>
    public static string? HiddenCommandReason(string? imagePath, string? command, WritableFolders folders)
    {
        ArgumentNullException.ThrowIfNull(folders);

        var full = command ?? string.Empty;
        // Only the file name of the image is compared, so its folder never affects the result.
        var image = imagePath is null ? string.Empty : AutorunCommand.SafeFileName(imagePath);

        // When the image is known but the command is missing, the checks below still run on the
        // image alone.
        if (full.Length == 0 && image.Length == 0) { return null; }

        // PowerShell with a scrambled command, or one that downloads code and runs it.
        var isPowerShell = image.Equals("powershell.exe", StringComparison.OrdinalIgnoreCase)
            || image.Equals("pwsh.exe", StringComparison.OrdinalIgnoreCase)
            || PowerShellWord.IsMatch(full);

        if (isPowerShell)
        {
            if (EncodedCommand.IsMatch(full) || full.Contains("FromBase64String", StringComparison.OrdinalIgnoreCase))
            {
                return "It runs PowerShell with a scrambled (encoded) command, a common way to hide what a program does.";
            }

            // Both parts are needed. Downloading alone, or iex alone, is not flagged here.
            if (DownloadsCode.IsMatch(full) && RunsCode.IsMatch(full))
            {
                return "It uses PowerShell to download code from the internet and run it straight away.";
            }
        }

        // mshta is flagged whatever it is given.
        if (image.Equals("mshta.exe", StringComparison.OrdinalIgnoreCase) || MshtaWord.IsMatch(full))
        {
            // mshta runs an .hta, which is script the Windows shell runs outside any browser.
            return "It uses mshta, which runs web page code outside the browser. Installed programs do not start this way.";
        }

        if (image.Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase) || Rundll32Word.IsMatch(full))
        {
            // rundll32 normally exists to run a function from a DLL. Pointing it at
            // javascript:/vbscript:, an http URL, or a script file instead runs script
            // without ever launching a program of its own.
            if (Rundll32Script.IsMatch(full))
            {
                return "It uses rundll32 to run a script or something from the internet, a common way to hide code.";
            }
        }

        if (image.Equals("regsvr32.exe", StringComparison.OrdinalIgnoreCase) || Regsvr32Word.IsMatch(full))
        {
            // regsvr32 /i:URL runs the script at that address: a signed Microsoft
            // program used to fetch and run a scriptlet.
            if (Regsvr32Remote.IsMatch(full))
            {
                return "It uses regsvr32 to fetch and run a script, a known trick for slipping past security tools.";
            }
        }

        // A script host running a script kept in a temporary or shared folder.
        if (image.Equals("wscript.exe", StringComparison.OrdinalIgnoreCase)
            || image.Equals("cscript.exe", StringComparison.OrdinalIgnoreCase)
            || ScriptHostWord.IsMatch(full))
        {
            // Only a script under a writable folder is flagged. A script host running from
            // System32 on its own is not.
            foreach (Match hit in ScriptFile.Matches(full))
            {
                if (folders.Reason(hit.Value) is not null)
                {
                    return "It runs a script from a temporary or shared folder, where installed programs do not keep theirs.";
                }
            }
        }

        return null;
    }


    public static IReadOnlyList<(AutorunFlag Flag, string Reason)> Evaluate(
        AutorunItem item,
        WritableFolders folders)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(folders);

        // The list is seeded with the source flags, so they come first and win in the dedup below.
        var flags = new List<(AutorunFlag, string)>(item.SourceFlags);

        // Windows defaults are expected to resolve, so a missing one is not reported here.
        if (item.File == AutorunFileState.Missing && !item.WindowsDefault)
        {
            // Not "suspicious": a leftover from an uninstaller is the likeliest cause,
            // and saying so stops a novice blaming malware.
            flags.Add((AutorunFlag.FileMissing, "The file it starts is missing. Usually a leftover from something uninstalled, but worth checking."));
        }

        // The signature is only judged for a present file. A missing file already has its own
        // flag, and Unknown state is not judged at all.
        if (item.File == AutorunFileState.Present)
        {
            if (item.Signature.Status == SignatureStatus.Invalid)
            {
                flags.Add((AutorunFlag.BadSignature, "Its signature does not check out, so the file may have been changed after it was signed."));
            }
            else if (item.Signature.Status == SignatureStatus.NotSigned && !item.PackagedApp)
            {
                // Packaged apps legitimately have no per-file signature. Saying otherwise
                // here would flag every one of them, which is noise the report cannot afford.
                flags.Add((AutorunFlag.Unsigned, "It is not signed, so there is no way to tell who made it."));
            }
        }

        var writable = folders.Reason(item.ImagePath);
        if (writable is not null)
        {
            // Kept even when the entry is otherwise expected, deliberately. A
            // file stored where any program can rewrite it is still worth
            // telling the user about.
            flags.Add((AutorunFlag.WritableFolder, writable));
        }

        // A hidden command line judges for itself, against the host when there is one.
        var hidden = HiddenCommandReason(item.HostPath ?? item.ImagePath, item.Command, folders);
        if (hidden is not null)
        {
            flags.Add((AutorunFlag.HiddenCommand, hidden));
        }

        // Only one reason is kept for each flag, the first one added, in this order: source, file,
        // signature, folder, command.
        return flags.GroupBy(f => f.Item1).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Signed by Microsoft, excluding files signed as a Hardware Compatibility Publisher.
    /// </summary>
    public static bool IsMicrosoftOwn(SignatureInfo signature)
    {
        ArgumentNullException.ThrowIfNull(signature);
        // This is the opposite of IsHardwareProgramme. FriendlyName must not be null.
        return signature.IsMicrosoft && !signature.FriendlyName.Contains(
            "Hardware Compatibility Publisher",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Signed by Microsoft as a Hardware Compatibility Publisher, as opposed to Microsoft itself.
    /// </summary>
    public static bool IsHardwareProgramme(SignatureInfo signature)
    {
        ArgumentNullException.ThrowIfNull(signature);
        return signature.IsMicrosoft && signature.FriendlyName.Contains(
            "Hardware Compatibility Publisher",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An entry is only hidden when nothing flagged it. Any flag keeps it visible.
    /// </summary>
    public static bool IsHiddenByDefault(AutorunItem item, IReadOnlyList<(AutorunFlag, string)> flags)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(flags);

        if (flags.Count > 0)
        {
            return false;
        }

        if (item.WindowsDefault)
        {
            return true;
        }

        // This comes before the Microsoft check. Script hosts are signed by Microsoft, yet what
        // they run is not.
        if (AutorunCommand.IsScriptHost(item.ImagePath))
        {
            // Signed is Microsoft legitimately, and that is all the signature tells
            // you here. Hiding a script host because the signature is Microsoft's
            // would hide the script it actually runs.
            return false;
        }

        // Microsoft's own programmes, not merely Microsoft's name on anything.
        return item.File == AutorunFileState.Present && IsMicrosoftOwn(item.Signature);
    }

    /// <summary>
    /// -EncodedCommand or any of its abbreviations, followed by a base64 payload.
    /// </summary>
    private static readonly Regex EncodedCommand = new(
        @"(?<![\w-])[-/](?:ec|e(?:n(?:c(?:o(?:d(?:e(?:d(?:c(?:o(?:m(?:m(?:a(?:n(?:d)?)?)?)?)?)?)?)?)?)?)?)?)?)\s+['""]?[A-Za-z0-9+/]{16,}={0,2}",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex PowerShellWord = new(
        @"\b(?:powershell|pwsh)(?:\.exe)?\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex DownloadsCode = new(
        @"DownloadString|DownloadFile|DownloadData|Invoke-WebRequest|\biwr\b|Invoke-RestMethod|\birm\b|Net\.WebClient|Start-BitsTransfer",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex RunsCode = new(
        @"\biex\b|Invoke-Expression",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // mshta takes an .hta, which is HTML with script in it run by the Windows shell.
    // No argument needed, so it is its own pattern.
    private static readonly Regex MshtaWord = new(
        @"\bmshta(?:\.exe)?\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // rundll32 itself, and the script or URL targets that make it suspicious.
    private static readonly Regex Rundll32Word = new(
        @"\brundll32(?:\.exe)?\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Rundll32Script = new(
        @"javascript:|vbscript:|https?://|\.(?:js|jse|vbs|vbe|sct|hta)\b|RunHTMLApplication",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // regsvr32 registers a COM DLL; /i:URL runs the scriptlet at that address instead.
    private static readonly Regex Regsvr32Word = new(
        @"\bregsvr32(?:\.exe)?\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// scrobj alone counts, since it is the scriptlet handler whether or not a URL follows.
    /// </summary>
    private static readonly Regex Regsvr32Remote = new(
        @"[-/]i:\s*['""]?(?:https?|ftp)://|scrobj(?:\.dll)?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ScriptHostWord = new(
        @"\b(?:wscript|cscript)(?:\.exe)?\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The pattern is lazy and stops at the first script extension, and never runs across a
    /// second drive or network root, so each match is one rooted path. Spaces are allowed inside it.
    /// </summary>
    private static readonly Regex ScriptFile = new(
        @"(?:[A-Za-z]:\\|\\\\)(?:(?![A-Za-z]:\\|\\\\)[^""*?<>|])*?\.(?:vbs|vbe|js|jse|wsf|wsh)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Winlogon's Shell and Userinit values can hold several programs separated by commas,
    // and Windows runs each of them. Each part is returned on its own, marked as the
    // Windows default when, in the machine hive, it is explorer.exe in the Windows folder
    // for Shell or userinit.exe in System32 for Userinit. A part with no folder counts too.
    public static IReadOnlyList<(string Value, bool Defaults)> WinlogonEntries(
        string valueName, string raw, bool userHive, string windowsDirectory)
    {
        ArgumentNullException.ThrowIfNull(valueName);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<(string, bool)>();
        }

        // Windows' own copy of userinit.exe lives in System32, not in the Windows folder.
        var systemDir = Path.Combine(windowsDirectory, "System32");
        var parts = new List<(string Value, bool Defaults)>();

        // Commas inside quotes are also split. The shown code does not treat quotes as a unit.
        foreach (var segment in raw.Split(','))
        {
            var part = segment.Trim();
            if (part.Length == 0)
            {
                continue;
            }

            // The stored value keeps its quotes. Only the comparison below uses the unquoted text.
            var unquoted = part.Trim('"');
            var file = AutorunCommand.SafeFileName(unquoted);
            var dir = SafeDirectory(unquoted);

            // Entries from the user hive are never treated as Windows defaults.
            var defaults = !userHive && valueName.ToLowerInvariant() switch
            {
                "shell" => file.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase)
                           && (string.IsNullOrEmpty(dir) || SamePath(dir, windowsDirectory)),
                "userinit" => file.Equals("userinit.exe", StringComparison.OrdinalIgnoreCase)
                              && (string.IsNullOrEmpty(dir) || SamePath(dir, systemDir)),
                _ => false,
            };

            parts.Add((part, defaults));
        }

        return parts;
    }


    /// <summary>A readable account name for a user name or a well-known SID.</summary>
    public static string AccountName(string? userOrSid)
    {
        if (string.IsNullOrWhiteSpace(userOrSid))
        {
            return "the signed-in user";
        }

        // NT AUTHORITY\SYSTEM, LocalSystem and S-1-5-18 are the same account.
        return userOrSid.Trim().ToUpperInvariant() switch
        {
            "S-1-5-18" or "SYSTEM" or "NT AUTHORITY\\SYSTEM" or "LOCALSYSTEM" => "SYSTEM",
            "S-1-5-19" or "LOCALSERVICE" or "NT AUTHORITY\\LOCALSERVICE" or "NT AUTHORITY\\LOCAL SERVICE" => "LOCAL SERVICE",
            "S-1-5-20" or "NETWORKSERVICE" or "NT AUTHORITY\\NETWORKSERVICE" or "NT AUTHORITY\\NETWORK SERVICE" => "NETWORK SERVICE",
            "S-1-5-32-544" => "Administrators",
            "S-1-5-32-545" => "Users",
            "S-1-5-4" => "INTERACTIVE",
            "S-1-5-11" => "Authenticated Users",
            "S-1-1-0" => "Everyone",
            _ => userOrSid.Trim(),
        };
    }

    /// <summary>Win32_Service.StartMode in plain words.</summary>
    public static string StartModeWords(string? startMode) => (startMode ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "boot" => "Starts first, while Windows loads (boot)",
        "system" => "Starts with Windows (system)",
        "auto" => "Starts automatically",
        "manual" => "Starts when needed",
        "disabled" => "Turned off",
        _ => string.IsNullOrWhiteSpace(startMode) ? "Start mode not reported" : startMode.Trim(),
    };

    /// <summary>
    /// Drivers are listed when they start at boot, with the system, or automatically.
    /// </summary>
    public static bool IsListedDriverStart(string? startMode) =>
        startMode is not null && (startMode.Equals("Boot", StringComparison.OrdinalIgnoreCase)
            || startMode.Equals("System", StringComparison.OrdinalIgnoreCase)
            || startMode.Equals("Auto", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Services are listed unless they are disabled.
    /// </summary>
    public static bool IsListedServiceStart(string? startMode) =>
        !string.Equals(startMode?.Trim(), "Disabled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Split a list of DLLs on commas, spaces or semicolons, dropping quotes and empty entries.
    /// </summary>
    public static IReadOnlyList<string> SplitDllList(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }
        // Spaces separate entries, so a DLL path that contains spaces is split into pieces. Quotes
        // only get trimmed.
        return raw.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.Trim('"'))
            .Where(s => s.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Both name and class must match, as a pair, to count as a known default.
    /// </summary>
    public static bool IsDefaultWmiConsumer(string? className, string? name) =>
        string.Equals(name, "SCM Event Log Consumer", StringComparison.OrdinalIgnoreCase)
            && string.Equals(className, "NTEventLogEventConsumer", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "BVTConsumer", StringComparison.OrdinalIgnoreCase)
            && string.Equals(className, "CommandLineEventConsumer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The Name key of a WMI object reference such as
    /// <c>CommandLineEventConsumer.Name="..."</c>, with its escapes undone.
    /// </summary>
    public static string? WmiReferenceName(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }
        var hit = Regex.Match(reference, @"Name\s*=\s*""((?:[^""\\]|\\.)*)""", RegexOptions.CultureInvariant);
        if (!hit.Success)
        {
            return null;
        }
        // The backslash escapes in the captured name are undone.
        return hit.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
    }

    public static string? WmiReferenceClass(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }
        var name = reference.IndexOf(".Name", StringComparison.OrdinalIgnoreCase);
        // A reference that starts with .Name gives no class, and neither does one that lacks it.
        if (name <= 0)
        {
            return null;
        }
        var classPart = reference[..name];
        // A namespace prefix such as root\subscription:Class is removed.
        var colon = classPart.LastIndexOf(':');
        return (colon >= 0 ? classPart[(colon + 1)..] : classPart).Trim();
    }

    public static bool IsDefaultWmiFilter(string? name) =>
        string.Equals(name, "SCM Event Log Filter", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "BVTFilter", StringComparison.OrdinalIgnoreCase);

    public static string WmiConsumerReason(string? className)
    {
        if (className is null
            || (!className.Equals("CommandLineEventConsumer", StringComparison.OrdinalIgnoreCase)
                && !className.Equals("ActiveScriptEventConsumer", StringComparison.OrdinalIgnoreCase)))
        {
            return "A WMI event subscription that is not part of Windows. This kind does not run programs, but it is worth knowing who added it.";
        }

        return "A hidden WMI subscription that runs a program or script whenever a chosen Windows event happens. Ordinary programs almost never do this; malware often does.";
    }

    /// <summary>
    /// The folder part of a path, or null when the path cannot be parsed.
    /// </summary>
    private static string? SafeDirectory(string path)
    {
        try
        {
            return Path.GetDirectoryName(path);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
}
