using System.Runtime.Versioning;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using LanviVan.Core.Updating;

namespace LanviVan.Core.Background;

/// <summary>
/// The facts about this copy that <see cref="BackgroundTaskRules" /> judges, read from Windows:
/// where it runs from, whether the installer put it there, who signed it, and who is signed in.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsBackgroundTaskEnvironment : IBackgroundTaskEnvironment
{
    private readonly ActionLogger? _logger;

    public WindowsBackgroundTaskEnvironment(ActionLogger? logger = null) => _logger = logger;

    public bool IsPortable => LogPaths.IsPortable;

    public BackgroundTaskFacts Facts()
    {
        var exe = Environment.ProcessPath ?? string.Empty;
        var user = UserContext.Resolve(_logger);

        // The same folders the installer may choose; the 32-bit one is the same on a 32-bit Windows.
        var programFiles = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            }
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new BackgroundTaskFacts(
            IsPortable,
            exe,
            InstallInfo.IsInstalledCopy(),
            programFiles,
            SignedByPublisher(exe),
            user.IsProcessUser,
            user.Sid ?? string.Empty,
            user.AccountName);
    }

    /// <summary>
    /// Whether the exe carries a valid signature from the publisher this release accepts updates
    /// from. An unsigned development build accepts nobody, so it never schedules anything.
    /// </summary>
    private bool SignedByPublisher(string exe)
    {
        if (string.IsNullOrWhiteSpace(exe))
        {
            return false;
        }

        // Offline: only who signed it matters here, and a network failure must not change that.
        var check = AuthenticodeVerifier.Verify(exe, checkRevocation: false);
        var policy = UpdateSigners.Decide(UpdateSigners.BuiltIn, check, null);
        var signed = policy.RequiresSignature && UpdateSigners.Matches(check, policy.Accepted);
        if (!signed)
        {
            _logger?.Debug($"This copy is not signed by the publisher ({check.Status}).", BackgroundTaskManager.LogId);
        }

        return signed;
    }
}
