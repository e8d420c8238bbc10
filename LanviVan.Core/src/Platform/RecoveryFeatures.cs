using System.Linq;

namespace LanviVan.Core.Platform;

/// <summary>
/// The operating-system switches the Backup and recovery checks read: WindowsRE (reagentc), and the
/// Point in Time Restore switches under
/// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\Recovery\PITR, and System protection.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class RecoveryFeatures
{
    /// <summary>The Point in Time Restore key.</summary>
    internal const string PitrKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\Recovery\PITR";

    private const string SppClientsKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SPP\Clients";
    private const string SystemRestorePolicyKeyPath = @"SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore";
    private const string SystemRestoreKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";

    /// <summary>The SPP Clients value that lists the volumes System Restore protects.</summary>
    internal const string SystemRestoreClientId = "{09F7EDC5-294E-4180-AF6A-FB0E6A0E9513}";

    /// <summary>The size below which the Windows drive makes Point in Time Restore start off.</summary>
    internal const long PointInTimeRestoreMinimumVolume = 200_000_000_000;

    private static string SystemFolder => Environment.GetFolderPath(Environment.SpecialFolder.System);

    private static string ReAgentC => Path.Combine(SystemFolder, "ReAgentc.exe");

    private static string ReAgentXmlPath => Path.Combine(SystemFolder, "Recovery", "ReAgent.xml");

    /// <summary>Parses reagentc /info's Windows RE status (English) and WindowsRE location line.</summary>
    internal static (bool Enabled, int? DiskNumber, int? PartitionNumber)? ReadReAgentInfo(string output)
    {
        // Carriage returns are stripped so CRLF output splits into the same lines as LF output.
        // Only the first line mentioning "Windows RE status" counts; without one the output is
        // treated as unreadable and null is returned.
        var line = output.Replace("\r", "").Split('\n')
            .FirstOrDefault(l => l.Contains("Windows RE status", StringComparison.OrdinalIgnoreCase));
        if (line is null)
        {
            return null;
        }
        // "Enabled" is matched as a plain substring of the status line, so any status text
        // containing it, in any case, reads as on.
        var enabled = line.Contains("Enabled", StringComparison.OrdinalIgnoreCase);
        // The location is searched across the whole output rather than the status line, so a disk
        // and partition are reported only when a harddiskN\partitionM path appears anywhere;
        // otherwise both stay null.
        var location = ReLocation.Match(output);
        return location.Success
            ? (enabled, int.Parse(location.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                int.Parse(location.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture))
            : (enabled, null, null);
    }

    /// <summary>Reads the InstallState element from the WindowsRE element of C:\Windows\System32\Recovery\ReAgent.xml.</summary>
    internal static bool? ReadReAgentXml(string xml) =>
        State(ParseXml(xml, "WindowsRE")?.Descendants("InstallState").FirstOrDefault());

    /// <summary>
    /// The environment reagentc /info reports, read from Recovery\ReAgent.xml when that cannot be run.
    /// Null when ReAgent.xml is missing or shows no installed state.
    /// </summary>
    public static async Task<RecoveryEnvironmentStatus?> ReadRecoveryEnvironmentAsync(
        LanviVan.Core.Logging.ActionLogger logger, string moduleId, CancellationToken cancellationToken)
    {
        // reagentc is only run when elevated. Without elevation, or when its output has no status
        // line, the method falls through to ReAgent.xml.
        if (Safety.ElevationService.IsElevated())
        {
            var info = await ProcessRunner.RunAsync(ReAgentC, "/info", logger, moduleId,
                timeout: TimeSpan.FromMinutes(2), cancellationToken: cancellationToken).ConfigureAwait(false);
            if (info.Succeeded && ReadReAgentInfo(info.StandardOutput) is var reAgent && reAgent is not null)
            {
                return new RecoveryEnvironmentStatus(reAgent.Value.Enabled, reAgent.Value.DiskNumber,
                    reAgent.Value.PartitionNumber, "reagentc /info");
            }
        }
        try
        {
            if (!File.Exists(ReAgentXmlPath))
            {
                return null;
            }
            var xml = await File.ReadAllTextAsync(ReAgentXmlPath, cancellationToken).ConfigureAwait(false);
            // The XML carries no disk or partition, so the fallback status always has both null.
            return ReadReAgentXml(xml) is { } installed
                ? new RecoveryEnvironmentStatus(installed, null, null, "InstallState in ReAgent.xml")
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.Debug($"Could not read ReAgent.xml: {ex.Message}", moduleId);
            return null;
        }
    }

    /// <summary>
    /// Whether Windows 11 24H2 or 25H2 can turn on Quick Machine Recovery: builds 26100 and 26200
    /// from revision 4700 on. False before build 26100, null for later builds it cannot tell.
    /// </summary>
    internal static bool? QuickMachineRecoverySupported(int build, int revision) =>
        build switch
        {
            < 26_100 => false,
            26_100 => revision >= 4700,
            26_200 => revision >= 4700,
            _ => null,
        };

    /// <summary>The InstallState of each element in reagentc /getrecoverysettings's XML.</summary>
    internal static QuickMachineRecoverySettings? ReadRecoverySettings(string xml)
    {
        var root = ParseXml(xml, "WindowsRE");
        // Without a readable CloudRemediation state the whole settings block is treated as
        // unreadable; AutoRemediation and its wait attributes are optional.
        var cloud = State(root?.Descendants("CloudRemediation").FirstOrDefault());
        if (cloud is null)
        {
            return null;
        }
        var auto = root?.Descendants("AutoRemediation").FirstOrDefault();
        return new QuickMachineRecoverySettings(cloud.Value, State(auto),
            auto?.Attribute("totalwaittime")?.Value, auto?.Attribute("waitinterval")?.Value);
    }

    internal static string Describe(QuickMachineRecoverySettings settings)
    {
        // States are printed as 1 or 0 to match the tool's own attribute values.
        var text = $"reagentc /getrecoverysettings: CloudRemediation {(settings.CloudRemediation ? 1 : 0)}";
        if (settings.AutoRemediation is { } auto)
        {
            text += $", AutoRemediation {(auto ? 1 : 0)}";
            // Wait times are shown only when auto remediation has a state and at least one of them
            // is set; the other then shows "not set".
            if (settings.TotalWaitTime is not null || settings.WaitInterval is not null)
            {
                text +=
                    $" (totalwaittime {settings.TotalWaitTime ?? "not set"}, waitinterval {settings.WaitInterval ?? "not set"})";
            }
        }
        return text + ".";
    }

    /// <summary>
    /// Whether the Point in Time Restore switch exists: builds 26100 and 26200 from revision 8737,
    /// build 28000 from revision 2340. False before build 26100, null for later builds it cannot tell.
    /// </summary>
    internal static bool? PointInTimeRestoreSupported(int build, int revision) =>
        build switch
        {
            < 26_100 => false,
            26_100 => revision >= 8737,
            26_200 => revision >= 8737,
            28_000 => revision >= 2340,
            _ => null,
        };

    /// <summary>
    /// The reason the switch starts off when the user never changed it, when there is one to give.
    /// </summary>
    internal static string? PointInTimeRestoreOffByDefault(string? edition, bool? domainJoined, long? systemVolumeBytes)
    {
        // Edition is checked first, then domain membership, then drive size, so only the first
        // matching reason is reported. A null domain flag or size gives no reason.
        if (edition is not null && (
                edition.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase) ||
                edition.StartsWith("Education", StringComparison.OrdinalIgnoreCase) ||
                edition.StartsWith("IoTEnterprise", StringComparison.OrdinalIgnoreCase)))
        {
            return $"It starts off on the {edition} edition.";
        }
        if (domainJoined == true)
        {
            return "It starts off on computers joined to a domain.";
        }
        // 200_000_000_000 bytes is decimal 200 GB, matching the message text; a drive of
        // 199,999,999,999 bytes reports it.
        if (systemVolumeBytes is { } bytes && bytes < PointInTimeRestoreMinimumVolume)
        {
            return "It starts off when the Windows drive is smaller than 200 GB.";
        }
        return null;
    }

    /// <summary>Point in Time Restore from the build, the recorded restore points, and the settings it saves.</summary>
    internal static PointInTimeRestoreStatus ClassifyPointInTimeRestore(bool? buildSupported,
        PointInTimeRestoreEvidence evidence, DateTime nowUtc)
    {
        // A build it cannot tell (null) still counts as supported when the PITR key exists, so
        // newer builds are judged by the registry rather than ruled out.
        if (buildSupported == false || (buildSupported is null && !evidence.KeyPresent))
        {
            return new PointInTimeRestoreStatus(FeatureState.NotAvailable,
                "Needs Windows 11 24H2 or 25H2 build x.8737, or 26H1 build 28000.2340, or later.");
        }
        var count = evidence.RestorePointCount == 1 ? "1 restore point" : $"{evidence.RestorePointCount} restore points";
        // The Settings switch wins over every other signal. Any Active_UX other than 0 or 1, or
        // none, falls through to the restore-point evidence.
        switch (evidence.ActiveUx)
        {
            case 0:
                return new PointInTimeRestoreStatus(FeatureState.Off, "Turned off in Settings (PITR\\Settings Active_UX 0).");
            case 1:
                return new PointInTimeRestoreStatus(FeatureState.On, $"Turned on in Settings (PITR\\Settings Active_UX 1). {count} recorded.");
        }
        // A restore point dated more than a day past now is ignored, so a clock that jumped
        // backwards cannot count as recent. Example: now 10 May, newest 3 May, 7 days old, still
        // On; newest 2 May is not.
        if (evidence.NewestRestorePointUtc is { } newest && newest <= nowUtc.AddDays(1) &&
            nowUtc - newest <= RecentRestorePoint)
        {
            return new PointInTimeRestoreStatus(FeatureState.On,
                $"Windows made a restore point on {newest.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)} UTC. {count} recorded under PITR\\Snapshots. The Settings switch has not been used.");
        }
        // An off-by-default reason only decides Off when there are no restore points; any existing
        // point leaves the state CouldNotCheck.
        if (evidence.OffByDefaultBecause is { } reason && evidence.RestorePointCount == 0)
        {
            return new PointInTimeRestoreStatus(FeatureState.Off, $"{reason} The Settings switch has not been used and Windows has made no restore points.");
        }
        return new PointInTimeRestoreStatus(FeatureState.CouldNotCheck,
            evidence.RestorePointCount == 0
                ? "The Settings switch has not been used and Windows has made no restore points."
                : "The Settings switch has not been used and Windows has made no restore point in the last week.");
    }

    /// <summary>A Windows FILETIME stored as eight bytes, as the time it stands for.</summary>
    internal static DateTime? FileTimeUtc(object? value)
    {
        // Only an 8-byte value is accepted; any other type or length yields null rather than a
        // misread time.
        if (value is not byte[] bytes || bytes.Length != sizeof(long))
        {
            return null;
        }
        // Registry bytes are little-endian, so they are reversed on a big-endian host before
        // conversion.
        var ticks = BitConverter.IsLittleEndian
            ? BitConverter.ToInt64(bytes, 0)
            : BitConverter.ToInt64(bytes.Reverse().ToArray(), 0);
        // Zero or negative ticks mean no time was recorded, and FromFileTimeUtc would reject
        // negatives anyway.
        if (ticks <= 0)
        {
            return null;
        }
        // Values beyond DateTime's range throw ArgumentOutOfRangeException; they are read as no
        // time.
        try
        {
            return DateTime.FromFileTimeUtc(ticks);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Quick Machine Recovery: not available before the build that has it, otherwise what
    /// reagentc /getrecoverysettings says about CloudRemediation.
    /// </summary>
    /// <param name="build">The running build and revision; null when they could not be read.</param>
    public static async Task<QuickMachineRecoveryStatus> ReadQuickMachineRecoveryAsync((int Build, int Ubr)? build,
        LanviVan.Core.Logging.ActionLogger logger, string moduleId, CancellationToken cancellationToken)
    {
        var supported = build is { } b ? QuickMachineRecoverySupported(b.Build, b.Ubr) : null;
        if (supported == false)
        {
            return new QuickMachineRecoveryStatus(FeatureState.NotAvailable,
                "Needs Windows 11 24H2 or 25H2 build x.4700 or later.");
        }
        // reagentc only answers an administrator; without that nothing can be said either way.
        if (!Safety.ElevationService.IsElevated())
        {
            return new QuickMachineRecoveryStatus(FeatureState.CouldNotCheck,
                "reagentc /getrecoverysettings needs administrator rights.");
        }
        var result = await ProcessRunner.RunAsync(ReAgentC, "/getrecoverysettings", logger, moduleId,
            timeout: TimeSpan.FromMinutes(2), cancellationToken: cancellationToken).ConfigureAwait(false);
        var settings = result.Succeeded ? ReadRecoverySettings(result.StandardOutput) : null;
        if (settings is null)
        {
            // A build it cannot place that also gives no settings most likely lacks the feature,
            // but that is not proof, so it stays "could not check".
            return new QuickMachineRecoveryStatus(FeatureState.CouldNotCheck,
                result.Succeeded
                    ? "reagentc /getrecoverysettings gave no CloudRemediation setting."
                    : $"reagentc /getrecoverysettings ended with code {result.ExitCode}.");
        }
        return new QuickMachineRecoveryStatus(settings.CloudRemediation ? FeatureState.On : FeatureState.Off,
            Describe(settings), settings);
    }

    /// <summary>
    /// Point in Time Restore, judged by <see cref="ClassifyPointInTimeRestore"/> from the build, the
    /// PITR key, its Settings switch and the restore points recorded under PITR\Snapshots.
    /// </summary>
    /// <param name="build">The running build and revision; null when they could not be read.</param>
    /// <param name="domainJoined">Whether the computer is on a domain; null when unread.</param>
    public static PointInTimeRestoreStatus ReadPointInTimeRestore((int Build, int Ubr)? build, bool? domainJoined,
        LanviVan.Core.Logging.ActionLogger logger, string moduleId)
    {
        var supported = build is { } b ? PointInTimeRestoreSupported(b.Build, b.Ubr) : null;
        var keyPresent = false;
        int? activeUx = null;
        DateTime? newest = null;
        var count = 0;
        try
        {
            using var pitr = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PitrKeyPath);
            keyPresent = pitr is not null;
            if (pitr is not null)
            {
                using (var settings = pitr.OpenSubKey("Settings"))
                {
                    // Only a DWORD counts as the switch; anything else leaves it unused.
                    activeUx = settings?.GetValue("Active_UX") is int ux ? ux : null;
                }
                using var snapshots = pitr.OpenSubKey("Snapshots");
                foreach (var name in snapshots?.GetSubKeyNames() ?? [])
                {
                    count++;
                    using var snapshot = snapshots!.OpenSubKey(name);
                    // A snapshot's time is the latest FILETIME it records; values of any other
                    // shape give none, and FileTimeUtc turns them away.
                    foreach (var valueName in snapshot?.GetValueNames() ?? [])
                    {
                        if (FileTimeUtc(snapshot!.GetValue(valueName)) is { } when && (newest is null || when > newest))
                        {
                            newest = when;
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            logger.Debug($"Could not read the Point in Time Restore key: {ex.Message}", moduleId);
        }

        var evidence = new PointInTimeRestoreEvidence(keyPresent, activeUx, newest, count,
            PointInTimeRestoreOffByDefault(Safety.ElevationService.GetEditionName(), domainJoined, SystemVolumeSize())!);
        return ClassifyPointInTimeRestore(supported, evidence, DateTime.UtcNow);
    }

    private static long? SystemVolumeSize()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            // A drive that is not ready reports no size, so no size-based off-by-default reason is
            // given.
            return string.IsNullOrWhiteSpace(root) ? null : new DriveInfo(root) is { IsReady: true } drive ? drive.TotalSize : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a \\?\Volume name is the volume an entry belongs to, by GUID when it is known and
    /// by drive letter otherwise.
    /// </summary>
    internal static bool IsSameVolume(string entry, string volumeId, string driveLetter)
    {
        // A known GUID volume name is compared as a prefix with a trailing backslash, so
        // "\\?\Volume{x}" cannot match "\\?\Volume{x2}\...".
        if (!string.IsNullOrWhiteSpace(volumeId))
        {
            return entry.StartsWith(volumeId.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }
        // With no GUID, the entry must end in the URL-escaped drive letter in brackets; for "C:\"
        // the suffix is "(C%3A)".
        var suffix = $"({Uri.EscapeDataString(driveLetter.TrimEnd('\\'))})";
        return entry.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// System protection for the Windows drive, decided in this order:
    /// the System Restore class absent, the DisableSR policy, the volumes Windows protects.
    /// Null protected volumes means the value could not be read without administrator rights.
    /// </summary>
    internal static FeatureState ClassifySystemProtection(bool available, bool disabledByPolicy,
        IReadOnlyList<string>? protectedVolumes, string volumeId, string driveLetter) =>
        !available ? FeatureState.NotAvailable :
            disabledByPolicy ? FeatureState.Off :
            protectedVolumes is null ? FeatureState.CouldNotCheck :
            protectedVolumes.Any(v => IsSameVolume(v, volumeId, driveLetter)) ? FeatureState.On :
            FeatureState.Off;

    /// <summary>
    /// System protection for the Windows drive. The volume name comes from Win32_Volume for the
    /// drive letter of the Windows drive.
    /// </summary>
    public static SystemProtectionStatus ReadSystemProtection(bool available,
        LanviVan.Core.Logging.ActionLogger logger, string moduleId)
    {
        // "C:\" is only used when the Windows folder has no root.
        var windowsRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
        var drive = windowsRoot.TrimEnd('\\');
        if (!available)
        {
            return new SystemProtectionStatus(FeatureState.NotAvailable,
                "The SystemRestore class in root\\default is missing.", false);
        }
        if (DisableSrPolicy() is { } policy)
        {
            return new SystemProtectionStatus(FeatureState.Off, $"DisableSR is 1 under HKLM\\{policy}.", true);
        }
        IReadOnlyList<string>? protectedVolumes = null;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SppClientsKeyPath);
            // A missing key or value is read as an empty list, which counts as Off when elevated.
            protectedVolumes = key?.GetValue(SystemRestoreClientId) as string[] ?? Array.Empty<string>();
            // An empty list read without administrator rights proves nothing.
            if (protectedVolumes.Count == 0 && !Safety.ElevationService.IsElevated())
            {
                protectedVolumes = null;
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            logger.Debug($"Could not read System Restore's protected volumes: {ex.Message}", moduleId);
        }
        // Single quotes are removed because the drive letter is placed inside a quoted WQL string.
        var device = drive.Replace("'", "");
        var volumeId = CimQuery.QueryFirst(
            $"SELECT DeviceID FROM Win32_Volume WHERE DriveLetter = '{device}'", logger, moduleId)
            is { } volume ? CimQuery.GetString(volume, "DeviceID") : null;
        // available and the policy are passed as true and false because both were handled and
        // returned on above.
        var state = ClassifySystemProtection(true, false, protectedVolumes, volumeId, drive);
        string? reason;
        if (protectedVolumes is null)
        {
            reason = "HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SPP\\Clients can only be read with administrator rights.";
        }
        else if (protectedVolumes.Count == 0)
        {
            reason = "No drive is listed under HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SPP\\Clients.";
        }
        else
        {
            reason = $"Protected: {string.Join(", ", protectedVolumes)}.";
        }
        return new SystemProtectionStatus(state,
            $"Windows drive {drive} ({volumeId ?? "volume name unknown"}). {reason}", false);
    }

    /// <summary>The policy key holding a DisableSR value of 1, when there is one.</summary>
    private static string? DisableSrPolicy()
    {
        // The policy key is read before the plain System Restore key; the first one holding
        // DisableSR 1 is named in the report.
        foreach (var path in new[] { SystemRestorePolicyKeyPath, SystemRestoreKeyPath })
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
                // Only a DWORD of exactly 1 counts; other types or values are ignored. Read
                // failures on either key are skipped so the other is still tried.
                if (key?.GetValue("DisableSR") is int value && value == 1)
                {
                    return path;
                }
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>Parses the snippet of a native tool's XML starting at <paramref name="rootName"/>.</summary>
    private static System.Xml.Linq.XDocument? ParseXml(string text, string rootName)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // Native tool output may wrap the XML in other text, so only the span from the first
        // opening tag to the first matching closing tag is parsed.
        var start = text.IndexOf("<" + rootName, StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }
        var closing = "</" + rootName + ">";
        // The closing tag is searched from the opening tag on, so a stray closing tag earlier in
        // the text is not used.
        var end = text.IndexOf(closing, start, StringComparison.Ordinal);
        if (end < 0)
        {
            return null;
        }
        try
        {
            // Malformed XML inside the span returns null instead of throwing.
            return System.Xml.Linq.XDocument.Parse(text[start..(end + closing.Length)]);
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only a trimmed state of "1" or "0" is understood; anything else, or a missing element or
    /// attribute, is null.
    /// </summary>
    private static bool? State(System.Xml.Linq.XElement? element) =>
        element?.Attribute("state")?.Value.Trim() switch
        {
            "1" => true,
            "0" => false,
            _ => null,
        };

    internal static readonly TimeSpan RecentRestorePoint = TimeSpan.FromDays(7);

    private static readonly System.Text.RegularExpressions.Regex ReLocation =
        new(@"harddisk(\d+)\\partition(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}

/// <summary>
/// A remote-access tool found on the PC: whether it runs, whether it starts with Windows, and how
/// it is usually set up.
/// </summary>
public sealed record RemoteAccessTool(string Product, string DisplayName, DateTime? InstalledOn,
    bool Running, bool StartsWithWindows, bool UsuallyManagedIt, bool UsuallySelfSetUp = false,
    bool OnlyPart = false);
