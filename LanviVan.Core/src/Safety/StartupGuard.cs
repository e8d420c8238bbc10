namespace LanviVan.Core.Safety;

/// <summary>
/// What to do when a tool is not running as administrator.
///
/// Brightfix cannot do anything useful as a standard account — every scanner
/// depends on elevation — so refusing cleanly beats failing halfway through a
/// scan with a string of permission errors nobody can act on.
///
/// Kept free of any WPF or CLI types so both front ends share one set of
/// wording, and so the message can be unit tested.
/// </summary>
public static class StartupGuard
{
    /// <summary>Exit code the CLI returns when it will not start without admin rights.</summary>
    public const int NotElevatedExitCode = 5;

    /// <summary>What the operator is shown. Plain words, names the fix.</summary>
    public const string NotElevatedTitle = "Administrator rights needed";

    public static string NotElevatedMessage =>
        "Brightfix needs administrator rights to check and repair this computer. " +
        "Close this message, then start Brightfix again with Run as administrator.";

    /// <summary>What the CLI prints to stderr when refusing.</summary>
    public static string CliNotElevatedLine =>
        "Brightfix needs administrator rights. Run this again from a command prompt started with Run as administrator.";

    /// <summary>
    /// Whether the GUI should start a session for the current user.
    ///
    /// Non-elevated starts are refused outright, so this is the elevation
    /// test and nothing else. The parameter keeps the decision unit-testable
    /// without depending on the real process token.
    /// </summary>
    public static bool CanStartSession(bool isElevated) => isElevated;

    /// <summary>
    /// Whether a CLI command needs an elevated session. The signature and
    /// license commands do not.
    /// </summary>
    public static bool CliCommandNeedsSession(string command) =>
        !command.Equals("signature", StringComparison.OrdinalIgnoreCase) &&
        !command.Equals("license", StringComparison.OrdinalIgnoreCase);
}
