using System.Runtime.Versioning;
using System;
using Microsoft.Win32;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Safety;

/// <summary>
/// Wraps the Windows System Restore point API so every cleanup starts with something to fall back on.
///
/// Calls the CreateRestorePoint method of the root\default SystemRestore class:
///     SystemRestore.CreateRestorePoint(Description = &lt;text&gt;, RestorePointType = 0 (APPLICATION_INSTALL),
///                                      EventType = 100 (BEGIN_SYSTEM_CHANGE))
/// The description is cut to 240 characters. Failures are reported to the caller, never dressed up as success.
/// Windows also ignores a new restore point when one was made inside the frequency window (24 hours by
/// default). The service detects that and tells the caller instead of pretending success.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RestorePointService
{
    private const string RestoreNamespace = @"root\default";
    private const string FrequencyKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
    private const string FrequencyValueName = "SystemRestorePointCreationFrequency";
    private const string FullKeyPath = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";

    /// <summary>SystemRestore.RestorePointType_APPLICATION_INSTALL</summary>
    private const uint RestorePointTypeApplicationInstall = 0;

    /// <summary>SystemRestore.EventType_BEGIN_SYSTEM_CHANGE</summary>
    private const uint EventTypeBeginSystemChange = 100;

    private readonly ActionLogger _logger;
    private readonly RegistryBackupService _registryBackup;

    private const string ModuleId = "restore-point";

    public RestorePointService(ActionLogger logger, RegistryBackupService registryBackup)
    {
        _logger = logger;
        _registryBackup = registryBackup;
    }

    /// <summary>Reports whether a restore point could be created, without creating one.</summary>
    public RestorePointResult CheckAvailability()
    {
        if (ElevationService.IsServerSku())
        {
            return new RestorePointResult(
                RestorePointOutcome.NotSupportedOnThisEdition,
                "This edition of Windows does not include System Restore.");
        }

        try
        {
            using var policyKey = Registry.LocalMachine.OpenSubKey(FrequencyKeyPath);
            // Any value other than a DWORD 1 (absent, 0, or another registry type) is treated as
            // not disabled, and a failed read is only logged, so the WMI probe below makes the
            // final call.
            if (policyKey?.GetValue("DisableSR") is int disabled && disabled == 1)
            {
                return new RestorePointResult(
                    RestorePointOutcome.ProtectionDisabled,
                    "System Protection is turned off, so Windows cannot create a restore point.");
            }
        }
        catch (Exception ex)
        {
            _logger.Debug($"Could not read System Restore policy: {ex.Message}", ModuleId);
        }

        try
        {
            var scope = new System.Management.ManagementScope(RestoreNamespace);
            using var cls = new System.Management.ManagementClass(scope, new System.Management.ManagementPath("SystemRestore"), null);
            // Get() forces the WMI class to bind; a missing namespace or class throws here and
            // turns into TemporarilyUnavailable instead of failing later during creation.
            cls.Get();
        }
        catch (Exception ex)
        {
            return new RestorePointResult(
                RestorePointOutcome.TemporarilyUnavailable,
                "System Restore is not available on this machine.",
                null,
                ex.Message);
        }

        var latest = GetLatestRestorePoint();
        // Outcome Created here only means "available"; callers of CheckAvailability must read it
        // that way, since no point was made.
        return new RestorePointResult(
            RestorePointOutcome.Created,
            "System Protection looks available.",
            null,
            latest is null
                ? "No restore points exist yet."
                : $"Most recent restore point: {latest.Value.CreationTime:g} ({latest.Value.Description}).");
    }

    /// <summary>
    /// Creates a restore point before any change. Returns rather than throws for the couple of outcomes
    /// the caller needs: it must never proceed with a cleanup as if protection existed.
    /// </summary>
    /// <param name="overrideFrequencyLimit">
    /// Windows silently skips a new restore point when one was created inside the frequency window
    /// (24 hours by default). When the user explicitly wants a spot right now, we
    /// temporarily allow it: back up the key, lift the limit, create, then always put it back afterwards.
    /// </param>
    public async Task<RestorePointResult> CreateAsync(
        string description,
        bool overrideFrequencyLimit = false,
        CancellationToken cancellationToken = default)
    {
        var availability = CheckAvailability();
        // TemporarilyUnavailable does not stop creation; the WMI call itself is still tried and
        // reports its own error.
        if (availability.Outcome is RestorePointOutcome.ProtectionDisabled or RestorePointOutcome.NotSupportedOnThisEdition)
        {
            _logger.Warning(availability.Message, ModuleId);
            return availability;
        }

        // BEFORE shot: the latest sequence number now, so "a new restore point actually appeared"
        // is measured against real data and every checkpoint stays traceable.
        long? before = GetLatestSequenceNumber();

        // The original frequency value is captured here, on its own, so the finally block can put it
        // back no matter how the creation below ends.
        var frequencyChanged = false;
        // Null means the value did not exist, which the finally block uses to delete it rather
        // than write a value back.
        object? originalFrequency = null;

        try
        {
            if (overrideFrequencyLimit)
            {
                // Back the key up first. If that fails we change nothing at all.
                var backup = await _registryBackup
                    .ExportAsync(FullKeyPath, ModuleId, cancellationToken)
                    .ConfigureAwait(false);
                // Returning here is safe for the finally block because frequencyChanged is still
                // false, so nothing is rolled back that was never changed.
                if (!backup.Succeeded)
                {
                    return new RestorePointResult(
                        RestorePointOutcome.FailedUnexpectedError,
                        "Could not back up the System Restore settings, so nothing was changed.",
                        null,
                        backup.Error);
                }

                using var freqKey = Registry.LocalMachine.OpenSubKey(FrequencyKeyPath, writable: true);
                // When the key cannot be opened, the limit is left untouched and frequencyChanged
                // stays false, so creation may still be skipped by Windows.
                if (freqKey is not null)
                {
                    originalFrequency = freqKey.GetValue(FrequencyValueName);
                    // 0 = no minimum interval between restore points.
                    freqKey.SetValue(FrequencyValueName, 0, RegistryValueKind.DWord);
                    // Set only after SetValue succeeds, so a throw from SetValue never triggers a
                    // restore of a value that was not changed.
                    frequencyChanged = true;

                    _logger.Action(
                        message: "Temporarily allowed Windows to create a restore point sooner than usual",
                        moduleId: ModuleId,
                        command: $"set {FullKeyPath}\\{FrequencyValueName} = 0",
                        result: originalFrequency is null
                            ? "original value: not set"
                            : $"original value: {originalFrequency}");
                }
            }

            // CreateRestorePoint is synchronous and can take seconds, so it goes off the
            // calling thread.
            var (returnValue, detail) = await Task.Run(
                () => InvokeCreateRestorePoint(description), cancellationToken).ConfigureAwait(false);

            // uint.MaxValue here comes from InvokeCreateRestorePoint catching an exception, so
            // detail then holds that exception's message.
            if (returnValue != 0)
            {
                // 1058: the System Restore service is disabled.
                var message = returnValue == 1058
                    ? "Windows reports that System Protection is switched off."
                    : $"Windows could not create a restore point (code {returnValue}).";
                _logger.Warning(message, ModuleId, detail);
                return new RestorePointResult(
                    returnValue == 1058
                        ? RestorePointOutcome.ProtectionDisabled
                        : RestorePointOutcome.FailedUnexpectedError,
                    message,
                    null,
                    detail);
            }

            // Confirm the number actually grew - during a frequency suppression Windows still "succeeds".
            long? after = await WaitForNewRestorePointAsync(before, TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
            // A null before means no earlier point existed, so any point found now counts as new.
            if (after is not null && (before is null || after > before))
            {
                _logger.Action(
                    message: "Created a System Restore point",
                    moduleId: ModuleId,
                    command: "SystemRestore.CreateRestorePoint",
                    result: $"description: {description}, sequence number: {after}",
                    0);

                return new RestorePointResult(
                    RestorePointOutcome.Created,
                    "Created a restore point before making changes.",
                    SequenceNumber: after,
                    Description: description.Length > 240 ? description[..240] : description);
            }

            // The call returned success but no new point appeared, so this is the frequency window:
            // Windows silently kept the existing point. That point is real, recent, and still a way back, so
            // report it as a usable safety point rather than as a failure.
            if (before is null)
            {
                // With no earlier point, the frequency window cannot explain the missing point, so
                // this is reported as a failure and not as a suppression.
                _logger.Error("Windows reported success but no restore point appeared, and there was no earlier point that could have suppressed it.", ModuleId);
                return new RestorePointResult(
                    RestorePointOutcome.FailedUnexpectedError,
                    "Windows reported success but no restore point appeared.",
                    null,
                    "No earlier restore point existed, so the 24 hour limit does not explain this.");
            }

            // Read again rather than reusing earlier data, so the message quotes the point Windows
            // actually kept.
            var existing = GetLatestRestorePoint();
            _logger.Warning(
                "Windows skipped the restore point because it created one recently.",
                ModuleId,
                $"latest sequence number unchanged at {after?.ToString() ?? "none"}"
                + (existing is null ? "" : $", made {existing.Value.CreationTime:yyyy-MM-dd HH:mm} as \"{existing.Value.Description}\""));

            return new RestorePointResult(
                RestorePointOutcome.SuppressedByFrequencyLimit,
                SuppressedMessage(existing?.CreationTime, existing?.Description, DateTime.Now),
                after,
                null,
                existing?.Description);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation reaches the caller instead of becoming
            // FailedUnexpectedError; the finally block still restores the limit.
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error("Creating a restore point failed", ModuleId, ex);
            return new RestorePointResult(
                RestorePointOutcome.FailedUnexpectedError,
                "Could not create a restore point.",
                null,
                ex.Message);
        }
        finally
        {
            if (frequencyChanged)
            {
                // ALWAYS put the limit back, whatever happened above - success, refusal, or an exception.
                try
                {
                    using var freqKey = Registry.LocalMachine.OpenSubKey(FrequencyKeyPath, writable: true);
                    if (freqKey is not null)
                    {
                        if (originalFrequency is null)
                        {
                            // The value was absent before, so deleting it returns Windows to its
                            // built-in default instead of leaving an explicit value behind.
                            freqKey.DeleteValue(FrequencyValueName, throwOnMissingValue: false);
                            _logger.Action("Restored the original restore point frequency setting", ModuleId,
                                result: "value removed, back to the Windows default");
                        }
                        else
                        {
                            // Written back as a DWORD; an original value of another registry type
                            // would be rewritten as a DWORD here.
                            freqKey.SetValue(FrequencyValueName, originalFrequency, RegistryValueKind.DWord);
                            _logger.Action("Restored the original restore point frequency setting", ModuleId,
                                result: $"value restored to {originalFrequency}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The value was backed up above, so the user can put it back by hand.
                    _logger.Error($"Could not restore the original restore point frequency setting. Restore it by hand from the backup in {_registryBackup.SessionFolder}.", ModuleId, ex);
                }
            }
        }
    }

    /// <summary>
    /// Polls until the latest restore point's sequence number is greater than <paramref name="before"/>
    /// or the wait elapses. A restore point can take a second or two to appear in the root\default store.
    /// </summary>
    private async Task<long?> WaitForNewRestorePointAsync(long? before, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        long? latest = null;
        while (true)
        {
            latest = GetLatestSequenceNumber();
            // Uses the same "grew" test as CreateAsync, so both agree on what counts as a new
            // point.
            if (latest is not null && (before is null || latest > before))
            {
                return latest;
            }
            if (DateTimeOffset.UtcNow >= deadline)
            {
                // On timeout the last reading is returned, not null; the caller compares it with
                // before to tell a suppression from a new point.
                return latest;
            }
            // Polls every 2 seconds, so a 30 second timeout gives about 16 reads; cancellation
            // throws from the delay.
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>WMI call to SystemRestore.CreateRestorePoint. Returns (ReturnValue, exception-message-or-null).</summary>
    private (uint ReturnValue, string? Detail) InvokeCreateRestorePoint(string description)
    {
        try
        {
            var scope = new System.Management.ManagementScope(RestoreNamespace);
            scope.Connect();
            using var cls = new System.Management.ManagementClass(scope, new System.Management.ManagementPath("SystemRestore"), null);
            using var inParams = cls.GetMethodParameters("CreateRestorePoint");
            inParams["Description"] = description.Length > 240 ? description[..240] : description;
            inParams["RestorePointType"] = RestorePointTypeApplicationInstall;
            inParams["EventType"] = EventTypeBeginSystemChange;
            using var result = cls.InvokeMethod("CreateRestorePoint", inParams, null);
            // A missing result or ReturnValue is read as 0, meaning success, and is then checked
            // by the sequence-number wait.
            var returnValue = Convert.ToUInt32(result?["ReturnValue"] ?? 0u);
            return (returnValue, null);
        }
        catch (Exception ex)
        {
            return (uint.MaxValue, ex.Message);
        }
    }

    /// <summary>
    /// True when the most recent restore point is inside Windows' frequency window, so a NEW one would
    /// be silently skipped. Read-only: lets the caller decide whether to offer
    /// the 24-hour bypass before any change, rather than discovering the skip only afterwards.
    /// </summary>
    public bool WouldWindowsSkipANewPoint()
    {
        var latest = GetLatestRestorePoint();
        // CreationTime is DateTime.MinValue when unreadable (see GetLatestRestorePoint); an
        // unknown age is never reported as a skip.
        if (latest is null || latest.Value.CreationTime == default)
        {
            return false;
        }
        return IsInsideFrequencyWindow(latest.Value.CreationTime, ReadFrequencyMinutes(), DateTime.Now);
    }

    /// <summary>
    /// Pure and separately testable. True when less than <paramref name="frequencyMinutes"/> have passed
    /// between <paramref name="created"/> and <paramref name="now"/>, so Windows would keep the old point.
    /// </summary>
    internal static bool IsInsideFrequencyWindow(DateTime created, int frequencyMinutes, DateTime now)
    {
        // A frequency of 0 or less means no minimum interval, so nothing is ever inside the
        // window.
        if (frequencyMinutes <= 0)
        {
            return false;
        }
        var localCreated = created.Kind == DateTimeKind.Utc ? created.ToLocalTime() : created;
        // Example: created 10:00, now 15:00, 1440 minutes: 5 hours is under 24 hours, so true.
        return now - localCreated < TimeSpan.FromMinutes(frequencyMinutes);
    }

    private static int ReadFrequencyMinutes()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(FrequencyKeyPath);
            // 1440 minutes is the 24-hour default; a non-DWORD or missing value falls back to it.
            return key?.GetValue(FrequencyValueName) is int value ? value : 1440;
        }
        catch
        {
            return 1440;
        }
    }

    /// <summary>
    /// Offered only once: after the limit has been lifted, a second suppression is not offered
    /// again, which prevents a retry loop.
    /// </summary>
    internal static bool ShouldAskAgainWithoutLimit(RestorePointResult result, bool limitAlreadyLifted)
        => result.Outcome == RestorePointOutcome.SuppressedByFrequencyLimit && !limitAlreadyLifted;

    /// <summary>
    /// The user-facing message after a silent skip, pure and separately testable. When the time of the
    /// latest point is unknown, the message says "recently" instead of quoting an age.
    /// </summary>
    internal static string? SuppressedMessage(DateTime? created, string? description, DateTime now)
    {
        if (created is null || created == default)
        {
            return "Windows skipped a new restore point because it made one recently. "
                + "That one still lets you go back, but it also undoes anything changed since it was made.";
        }

        var local = created.Value.Kind == DateTimeKind.Utc ? created.Value.ToLocalTime() : created.Value;
        var age = now - local;
        // Example: 90 minutes gives "an hour ago"; 150 minutes gives "2 hours ago"; 45 minutes
        // gives "45 minutes ago".
        string when = age < TimeSpan.FromMinutes(2) ? "a moment ago"
            : age < TimeSpan.FromHours(1) ? $"{(int)age.TotalMinutes} minutes ago"
            : age < TimeSpan.FromHours(2) ? "an hour ago"
            : $"{(int)age.TotalHours} hours ago";

        var named = string.IsNullOrWhiteSpace(description) ? "" : $" (\"{description.Trim()}\")";
        return $"Windows skipped a new restore point because it made one {when}{named}. "
            + "That one still lets you go back, but it also undoes anything changed since it was made.";
    }

    /// <summary>Current latest sequence number, or null when protection is unavailable.</summary>
    private long? GetLatestSequenceNumber() => GetLatestRestorePoint()?.SequenceNumber;

    /// <summary>The most recent restore point, if any.</summary>
    public (long SequenceNumber, DateTime CreationTime, string Description)? GetLatestRestorePoint()
    {
        try
        {
            var points = CimQuery.Query(
                "SELECT SequenceNumber, CreationTime, Description FROM SystemRestore",
                _logger, ModuleId, RestoreNamespace);

            (long SequenceNumber, DateTime CreationTime, string Description)? best = null;
            foreach (var rp in points)
            {
                var seq = CimQuery.GetInt64(rp, "SequenceNumber");
                if (seq is null)
                {
                    continue;
                }
                // The highest sequence number wins, not the newest CreationTime; entries without a
                // number are skipped.
                if (best is null || seq > best.Value.SequenceNumber)
                {
                    best = (
                        seq.Value,
                        CimQuery.GetDateTime(rp, "CreationTime") ?? DateTime.MinValue,
                        CimQuery.GetString(rp, "Description") ?? "Restore point");
                }
            }
            return best;
        }
        catch (Exception ex)
        {
            _logger.Debug($"Could not enumerate restore points: {ex.Message}", ModuleId);
            // Null on failure makes CreateAsync treat this like "no earlier point", so a later
            // success is measured against nothing.
            return null;
        }
    }
}
