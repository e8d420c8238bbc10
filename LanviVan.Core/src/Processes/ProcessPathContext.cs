using Microsoft.Win32;

namespace LanviVan.Core.Processes;

/// <summary>
/// The fixed reference a trusted-location claim can match against, read
/// once per app life: where Windows lives, where 32-bit redirection points,
/// where temp files go, and where profiles and programs are installed.
/// Reading these per row would cost the environment and the registry
/// hundreds of times a sample for nine string prefixes.
/// </summary>
/// <param name="WindowsDir">The %SystemRoot% path.</param>
/// <param name="System32">The native system directory.</param>
/// <param name="SysWow64">32-bit system directory; %SystemRoot%\SysWOW64
/// stands in where the folder query answers nothing or System32.</param>
/// <param name="ProfilesRoot">ProfileList's ProfilesDirectory, machine
/// value.</param>
/// <param name="PublicDir">ProfileList's Public share, machine value.</param>
/// <param name="TempDirs">%SystemRoot%\SystemTemp plus the caller's
/// effective user temp as its own TEMP sees it.</param>
/// <param name="ProgramFiles">The native Program Files path.</param>
/// <param name="ProgramData">The common application data path.</param>
public sealed record ProcessPathContext(
    string WindowsDir,
    string System32,
    string SysWow64,
    string ProfilesRoot,
    string PublicDir,
    IReadOnlyList<string> TempDirs,
    string ProgramFiles,
    string ProgramData)
{
    /// <summary>
    /// Cached for the process lifetime; paths changed later in the session are not seen.
    /// </summary>
    private static ProcessPathContext? _current;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static ProcessPathContext Current => _current ??= Read();

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static ProcessPathContext Read()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var syswow64 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
        // Where the SystemX86 query answers nothing or the same folder as System, the path is
        // built from the Windows directory instead.
        if (syswow64.Length == 0 || string.Equals(syswow64, system32, StringComparison.OrdinalIgnoreCase))
            syswow64 = Path.Combine(windows, "SysWOW64");

        string? profiles = null, @public = null;
        try
        {
            using var list = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (list?.GetValue("ProfilesDirectory") is string pd)
                profiles = Environment.ExpandEnvironmentVariables(pd);
            if (list?.GetValue("Public") is string pub)
                @public = Environment.ExpandEnvironmentVariables(pub);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or
                                  UnauthorizedAccessException or IOException) { }

        // A machine without the registry value falls back to the parent of
        // the user's own profile.
        var ownProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        profiles ??= Path.GetDirectoryName(ownProfile) ?? string.Empty;
        // PUBLIC may be unset, leaving PublicDir null despite its non-nullable declared type.
        @public ??= Environment.GetEnvironmentVariable("PUBLIC");

        // SystemTemp always comes first; the user temp path is added only when the caller may read
        // it.
        var temps = new List<string> { Path.Combine(windows, "SystemTemp") };
        try { temps.Add(Path.GetTempPath()); }
        catch (System.Security.SecurityException) { }

        return new ProcessPathContext(
            windows, system32, syswow64, profiles, @public, temps,
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
    }
}
