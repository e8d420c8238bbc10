using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Updating;

/// <summary>
/// Checks for a newer version, downloads it and verifies it.
///
/// Safety rules, each enforced in code rather than in wording:
///   - The installed copy updates from the Windows setup program only.
///   - A portable copy swaps its own single file: never the installer.
///   - Every download is checked against the SHA-256 the update information
///     promised before it is used.
///   - When the update information names who must sign the download, an
///     Authenticode signature for that publisher is checked too; when it names
///     none, the running copy's own signature chain is used.
///   - No update launch starts before that pass succeeds.
///   - Only https addresses are used.
///   - Nothing here can run without the staff member pressing a button.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class UpdateService
{
    public const string ModuleId = "update";
    private const string SettingsFileName = "update.json";

    /// <summary>
    /// The text written on the notice when Brightfix withdrew the running
    /// version and has no fix ready. Used for the banner and the tray balloon,
    /// which show a notice but have no button to check for an update.
    /// </summary>
    internal const string WithdrawnNoFixYet = "This version of Brightfix has a known problem. A fixed version is on the way. Brightfix will offer it as soon as it is ready.";

    /// <summary>
    /// Largest file a downloaded update may be when the update information
    /// gives no size. The transfer stops once it passes the limit, so a lying
    /// or hijacked server cannot fill the disk.
    /// </summary>
    internal const long MaxDownloadBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// Passed to Inno Setup rather than /VERYSILENT. The wizard stays hidden,
    /// but installer pages and file-use prompts are suppressed, and the
    /// installer may close a Brightfix tray instance that is in the way.
    /// </summary>
    internal const string InstallerSwitches = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS /LOGCLOSEAPPLICATIONS /relaunch=1";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Names a published build may carry.</summary>
    internal static readonly IReadOnlyList<string> AcceptedProductNames = ["Brightfix", "GS Toolkit"];

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    private readonly ActionLogger _logger;
    private readonly HttpClient _http;

    public UpdateSettings Settings { get; private set; }

    public UpdateService(ActionLogger logger, HttpClient? httpClient = null)
    {
        _logger = logger;
        Settings = LoadSettings(logger);

        // The ten-minute timeout applies only to a client created here. A client passed in keeps
        // its own timeout, though it still gets the user agent below.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"LanviVan/{CurrentVersion}");
    }

    /// <summary>The running version of this copy, with any build metadata removed.</summary>
    public static Version CurrentVersion
    {
        get
        {
            var informational = Assembly.GetEntryAssembly()?
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                .InformationalVersion;

            // Informational versions may carry build metadata after a '+'. For example,
            // "1.4.2+abc123" is read as 1.4.2.
            if (informational is not null
                && Version.TryParse(informational.Split('+')[0], out var parsed))
            {
                return parsed;
            }

            return Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);
        }
    }

    public static string SettingsPath => Path.Combine(LogPaths.Root, SettingsFileName);

    private static UpdateSettings LoadSettings(ActionLogger logger)
    {
        try
        {
            LogPaths.EnsureCreated();
            if (!File.Exists(SettingsPath))
            {
                // On the first run of an installed copy, this default is also written out, so the
                // file exists for an administrator to edit.
                var defaults = new UpdateSettings { ManifestUrl = null, Enabled = true };

                if (!LogPaths.IsPortable)
                {
                    // Never written on a portable copy, so the file does not
                    // sit on every PC the drive is carried to.
                    File.WriteAllText(SettingsPath, JsonSerializer.Serialize(defaults, JsonOptions));
                }

                return defaults;
            }

            // Settings written by someone other than an administrator are replaced as a whole. No
            // field is read from the file, not even Enabled.
            if (!DataFolderGuard.IsTrustedFile(SettingsPath))
            {
                logger.Warning(
                    "The update settings were not written by an administrator, so they were ignored.",
                    ModuleId, SettingsPath);

                // Nowhere to download from, so nothing that is in it is used.
                // A standard user can rewrite this file in ProgramData, and
                // the download decides what gets opened and run.
                return new UpdateSettings { ManifestUrl = null };
            }

            var json = File.ReadAllText(SettingsPath);
            return JsonSerializer.Deserialize<UpdateSettings>(json, JsonOptions) ?? new UpdateSettings();
        }
        catch (Exception ex)
        {
            logger.Warning("Could not read the update settings, using defaults.", ModuleId, ex.Message);
            return new UpdateSettings();
        }
    }

    /// <summary>
    /// Whether a saved setting can actually be saved. When the data folder
    /// falls back on a portable copy, "Save" would look done without anything
    /// being kept.
    /// </summary>
    internal static bool CanSaveSettings(DataRootInfo root) =>
        root.Mode != DataRootMode.PortableFallback;

    /// <summary>
    /// A portable copy is never updated in place on the PC it is running on.
    /// Returns the reason to show, or null when updating is allowed.
    /// </summary>
    internal static string? SelfUpdateRefusal(DataRootInfo root) =>
        root.IsPortable
            ? "This is a portable copy, so it is never updated on the PC it is running on. Download the new portable version on your own computer and copy it to the drive."
            : null;

    public void SaveSettings(UpdateSettings settings)
    {
        // On a portable fallback the setting is kept in memory only, and nothing is written to the
        // data folder.
        if (!CanSaveSettings(LogPaths.Current))
        {
            // Applies until Brightfix closes so the staff member who
            // typed it is not left wondering why the box reverted, but
            // is never carried anywhere a later copy would pick it up.
            Settings = settings;
            _logger.Info("The update setting applies until Brightfix closes. It is not saved on this PC.", ModuleId);
            return;
        }

        try
        {
            LogPaths.EnsureCreated();
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
            Settings = settings;
            _logger.Info("Saved the update settings.", ModuleId);
        }
        catch (Exception ex)
        {
            _logger.Error("Could not save the update settings", ModuleId, ex);
        }
    }

    /// <summary>
    /// Asks the update information whether a newer version exists. Downloads
    /// nothing and changes nothing.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var current = CurrentVersion;

        if (!Settings.Enabled)
        {
            return new UpdateCheckResult(
                UpdateStatus.Disabled,
                "Update checks are switched off.",
                current, null, null, null, Withdrawn: false);
        }

        var candidates = UpdateSource.ManifestCandidates(Settings.ManifestUrl);
        return await CheckCandidatesAsync(_http, _logger, candidates, current, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<UpdateCheckResult> CheckCandidatesAsync(
        HttpClient http, ActionLogger logger, IReadOnlyList<string> candidates,
        Version current, CancellationToken cancellationToken)
    {
        // Blank entries do not count as a configured source. A list made only of blanks reports
        // NotConfigured rather than CheckFailed.
        if (candidates.Count == 0 || candidates.All(string.IsNullOrWhiteSpace))
        {
            return new UpdateCheckResult(
                UpdateStatus.NotConfigured,
                "No update source is set up yet.",
                current, null, null,
                $"Set manifestUrl in {SettingsPath}",
                Withdrawn: false);
        }

        UpdateCheckResult? lastFailure = null;
        // The first address that gives readable update information decides the answer. A bad
        // address, an unreadable body or a network error only records a failure and moves on to
        // the next one, and the last of these failures is what gets returned.
        foreach (var address in candidates)
        {
            // Only an absolute https address is used.
            if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps)
            {
                logger.Warning("The update source is not an https address, so it was ignored.", ModuleId, address);
                lastFailure = new UpdateCheckResult(
                    UpdateStatus.CheckFailed,
                    "The update source is not a secure https address.",
                    current, null, null, null, Withdrawn: false);
                continue;
            }

            try
            {
                logger.Info($"Checking for a newer version at {uri.AbsoluteUri}", ModuleId);

                using var response = await http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(body, JsonOptions);

                if (manifest is null || !Version.TryParse(manifest.Version, out var published))
                {
                    logger.Warning("The update information could not be read.", ModuleId, uri.AbsoluteUri);
                    lastFailure = new UpdateCheckResult(
                        UpdateStatus.CheckFailed,
                        "The update information could not be read.",
                        current, null, null, null, Withdrawn: false);
                    continue;
                }

                // Whether the running version itself was withdrawn.
                var withdrawn = IsBlocked(manifest, current);
                if (withdrawn)
                {
                    logger.Warning(
                        $"This version ({ThreeParts(current)}) was withdrawn by Brightfix.",
                        ModuleId, uri.AbsoluteUri);
                }

                // A withdrawn published version is reported as up to date even when it is newer
                // than this copy. No manifest is offered for download in that case, because
                // DownloadAsync refuses it anyway.
                if (IsBlocked(manifest, published))
                {
                    // Without a download there is no notice and no rerun, so
                    // this copy has no button left to press to take the fix.
                    // Tell them a fixed version is coming rather than sending
                    // them to check for updates and finding nothing.
                    logger.Warning(
                        $"Version {ThreeParts(published)} was withdrawn, so it is not offered.",
                        ModuleId, uri.AbsoluteUri);
                    return new UpdateCheckResult(
                        UpdateStatus.UpToDate,
                        withdrawn ? WithdrawnNoFixYet : "Brightfix is up to date.",
                        current, published, manifest, null, withdrawn);
                }

                if (published <= current)
                {
                    logger.Info($"Already on the latest version ({current}).", ModuleId);
                    return new UpdateCheckResult(
                        UpdateStatus.UpToDate,
                        withdrawn ? WithdrawnNoFixYet : "Brightfix is up to date.",
                        current, published, manifest, null, withdrawn);
                }

                logger.Info($"Version {published} is available, currently running {current}.", ModuleId);
                return new UpdateCheckResult(
                    UpdateStatus.UpdateAvailable,
                    withdrawn
                        ? $"This version of Brightfix has a known problem. Version {ThreeParts(published)} fixes it. Please install it now."
                        : $"Version {published} is available.",
                    current, published, manifest, null, withdrawn);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return new UpdateCheckResult(
                    UpdateStatus.CheckFailed,
                    "The update check was cancelled.",
                    current, null, null, null, Withdrawn: false);
            }
            catch (Exception ex)
            {
                logger.Warning("Could not check for updates at this address.", ModuleId, $"{uri.AbsoluteUri}: {ex.Message}");
                lastFailure = new UpdateCheckResult(
                    UpdateStatus.CheckFailed,
                    "Could not reach the update server.",
                    current, null, null, ex.Message, Withdrawn: false);
            }
        }

        return lastFailure ?? new UpdateCheckResult(
            UpdateStatus.CheckFailed,
            "Could not reach the update server.",
            current, null, null, null, Withdrawn: false);
    }

    /// <summary>
    /// Whether the manifest lists the given version as withdrawn. Only the
    /// three numbers people see are compared, and entries that cannot be read
    /// withdraw nothing.
    /// </summary>
    internal static bool IsBlocked(UpdateManifest manifest, Version version)
    {
        var listed = manifest.BlockedVersions;
        if (listed is not { Count: > 0 })
        {
            return false;
        }

        var given = ThreeParts(version);
        foreach (var entry in listed)
        {
            if (Version.TryParse(entry?.Trim(), out var parsed) && ThreeParts(parsed) == given)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Fetches the package and checks its SHA-256 and Authenticode signature
    /// before it is returned as usable. A failed check reports and the file is
    /// deleted; nothing from outside is ever left in place to launch.
    /// </summary>
    public async Task<UpdateDownloadResult> DownloadAsync(
        UpdateManifest manifest, IProgress<double>? percent = null,
        CancellationToken cancellationToken = default)
    {
        var refusal = SelfUpdateRefusal(LogPaths.Current);
        if (refusal is not null)
        {
            _logger.Info("Not downloading the update: this is a portable copy.", ModuleId);
            return new UpdateDownloadResult(UpdateDownloadStatus.DownloadFailed, refusal, null, null);
        }

        // A version that cannot be parsed is not refused here. ChoosePackage refuses it with its
        // own message.
        if (Version.TryParse(manifest.Version, out var published) && IsBlocked(manifest, published))
        {
            _logger.Warning($"Not downloading version {manifest.Version}: it was withdrawn.", ModuleId);
            return new UpdateDownloadResult(
                UpdateDownloadStatus.DownloadFailed,
                "That version was withdrawn because of a problem, so it was not downloaded.",
                null, null);
        }

        // What can be installed depends on how this copy is laid out. An
        // installed copy must stay a Setup install, so it only ever updates
        // from the publisher's Setup build; a portable copy swaps its one exe
        // for the published portable build.
        var package = ChoosePackage(manifest, InstallInfo.IsInstalledCopy(), out var refused);
        if (package is null)
        {
            _logger.Warning("The update was not downloaded.", ModuleId, refused?.Message);
            return refused ?? new UpdateDownloadResult(UpdateDownloadStatus.DownloadFailed, "The update could not be used.", null, null);
        }

        // The running copy's own signature says who wrote this build.
        // update.json's expectedSignerSubject is weighed in the decision below.
        var runningCopySignature = RunningCopySignature();
        // A refusal from the policy stops the download before any byte is fetched.
        var policy = UpdateSigners.Decide(UpdateSigners.BuiltIn, runningCopySignature,
            Settings.ExpectedSignerSubject);
        if (policy.Refusal is not null)
        {
            _logger.Error(policy.Refusal, ModuleId);
            return new UpdateDownloadResult(
                UpdateDownloadStatus.SignatureRejected,
                policy.Refusal,
                null, null);
        }

        // Warns only when an expectedSignerSubject was given and the policy took its publisher
        // from somewhere else, so the person who set it can see it had no effect.
        if (!string.IsNullOrWhiteSpace(Settings.ExpectedSignerSubject)
            && policy.Source != "expectedSignerSubject in update.json")
        {
            _logger.Warning(
                "expectedSignerSubject in update.json was ignored. Updates must be signed by the publisher from: " + policy.Source + ".",
                ModuleId, Settings.ExpectedSignerSubject);
        }

        LogPaths.EnsureCreated();
        var target = Path.Combine(LogPaths.Updates, package.FileName);

        try
        {
            // A leftover file from an earlier attempt is removed first, so only bytes from this
            // transfer can reach the checks below.
            if (File.Exists(target))
            {
                File.Delete(target);
            }

            // The size published for this file is the allowed size, and an
            // unknown size gets the general ceiling.
            var limit = package.SizeBytes > 0 ? package.SizeBytes : MaxDownloadBytes;

            using (var response = await _http
                .GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();

                // Refuses before reading any of the body when the server's declared length already
                // passes the limit. A missing Content-Length skips this check and relies on the
                // running count below.
                if (response.Content.Headers.ContentLength is { } declared && declared > limit)
                {
                    throw new InvalidDataException(
                        $"The server offered {declared} bytes, more than the {limit} published.");
                }

                // Used only for progress. It falls back on the published size, and when both are
                // missing it is 0 and no percentage is reported.
                var total = response.Content.Headers.ContentLength ?? package.SizeBytes;

                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var destination = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);

                var buffer = new byte[81920];
                long written = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    written += read;
                    // Checked before the write, so no byte past the limit reaches the disk. With a
                    // limit of 50,000,000, a read that brings the total to 50,000,100 throws while
                    // the file still holds at most 50,000,000 bytes.
                    if (written > limit)
                    {
                        throw new InvalidDataException(
                            $"The download ran past the {limit} bytes published.");
                    }

                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);

                    if (total > 0)
                    {
                        // For example, 40,960,000 bytes written of 81,920,000 reports 50.0. The
                        // value can pass 100 when the server declared fewer bytes than it sends.
                        percent?.Report(written * 100.0 / total);
                    }
                }
            }

            var hash = await ComputeSha256Async(target, cancellationToken).ConfigureAwait(false);
            // Convert.ToHexString gives upper case, so comparing without case lets the manifest
            // publish the hash in either case.
            if (!string.Equals(hash, package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(target);
                _logger.Error("The downloaded update did not match its published checksum and was deleted.", ModuleId);
                return new UpdateDownloadResult(
                    UpdateDownloadStatus.HashMismatch,
                    "The download did not match its checksum, so it was deleted.",
                    null, $"expected {package.Sha256}, got {hash}");
            }

            // When the policy requires a signature, the file must be signed
            // by one of the accepted publishers.
            var signature = "signature not required (" + policy.Source + ")";
            if (policy.RequiresSignature)
            {
                // Runs only after the checksum matched, so a file of the wrong bytes is deleted
                // without asking Windows about its signature.
                var check = await VerifyWithRetryAsync(target, cancellationToken).ConfigureAwait(false);
                if (!UpdateSigners.Matches(check, policy.Accepted))
                {
                    TryDelete(target);
                    // A valid signature from a publisher who is not accepted is reported by its
                    // subject. An invalid one is reported by Windows' explanation and result code.
                    var reason = check.IsValid
                        ? "signed by " + check.Subject
                        : check.Explanation + " (" + check.ResultCodeHex + ")";

                    _logger.Error($"The downloaded update was rejected and deleted: {reason}", ModuleId);

                    return new UpdateDownloadResult(
                        UpdateDownloadStatus.SignatureRejected,
                        check.Status == SignatureStatus.CouldNotCheck
                            ? "Windows could not check who signed the download, so it was deleted. Try again later."
                            : "The download was not signed by Brightfix's publisher, so it was deleted.",
                        null, "accepted: " + string.Join(" | ", policy.Accepted) + "; found: " + reason);
                }

                signature = "signed by " + check.Subject;
            }

            // The correct bytes do not make this the right file. The download
            // must also carry the Brightfix product name and be exactly the
            // version the update information promised.
            var image = FileVersionInfo.GetVersionInfo(target);
            // The product name check also catches a correctly signed file from the same publisher
            // that is a different program.
            var identityProblem = DescribeIdentityProblem(
                image.ProductName,
                new Version(image.FileMajorPart, image.FileMinorPart, image.FileBuildPart),
                Version.Parse(manifest.Version),
                CurrentVersion);

            if (identityProblem is not null)
            {
                TryDelete(target);
                _logger.Error($"The downloaded update was rejected and deleted: {identityProblem}", ModuleId);
                return new UpdateDownloadResult(
                    UpdateDownloadStatus.WrongFile,
                    "The download is not the Brightfix version it should be, so it was deleted.",
                    null, identityProblem);
            }

            _logger.Action("Downloaded and verified an update", ModuleId, package.Url,
                $"saved to {target}, sha256 verified, {signature}, version {manifest.Version}", 0);

            return new UpdateDownloadResult(
                UpdateDownloadStatus.Downloaded,
                "The update is ready to install.",
                target, null, IsInstaller: package.IsInstaller);
        }
        catch (OperationCanceledException)
        {
            TryDelete(target);
            return new UpdateDownloadResult(UpdateDownloadStatus.Cancelled, "The download was cancelled.", null, null);
        }
        catch (InvalidDataException ex)
        {
            TryDelete(target);
            _logger.Error("The download was larger than published and was stopped", ModuleId, ex);
            return new UpdateDownloadResult(
                UpdateDownloadStatus.DownloadFailed,
                "The download was larger than the update information said, so it was stopped and deleted.",
                null, ex.Message);
        }
        catch (Exception ex)
        {
            TryDelete(target);
            _logger.Error("Downloading the update failed", ModuleId, ex);
            return new UpdateDownloadResult(
                UpdateDownloadStatus.DownloadFailed,
                "The update could not be downloaded.",
                null, ex.Message);
        }
    }

    /// <summary>
    /// Retries only when Windows cannot check the signature at all, which is a
    /// network or time problem rather than a finding about the file. A file
    /// that is actually unsigned is still refused on the first look.
    /// </summary>
    private static async Task<SignatureCheck> VerifyWithRetryAsync(string path, CancellationToken cancellationToken)
    {
        // Checked online, with up to three attempts 2 seconds apart. That is about 4 seconds of
        // waiting at most, and cancelling the token ends the wait.
        var check = AuthenticodeVerifier.Verify(path, true);
        var attempt = 1;

        // Any status other than CouldNotCheck, including a clear rejection, ends the retries at
        // once.
        while (attempt < 3 && check.Status == SignatureStatus.CouldNotCheck)
        {
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            check = AuthenticodeVerifier.Verify(path, true);
            attempt++;
        }

        return check;
    }

    /// <summary>
    /// Names what is wrong with a download, or null when it really is
    /// Brightfix at the version the information promised. Read from the file's
    /// own identity rather than its name.
    /// </summary>
    internal static string? DescribeIdentityProblem(string? productName, Version fileVersion, Version promised, Version current)
    {
        var named = productName?.Trim();
        // A missing or blank product name fails here. The name is trimmed and compared without
        // case against AcceptedProductNames.
        if (named is null || !AcceptedProductNames.Contains(named, StringComparer.OrdinalIgnoreCase))
        {
            return $"it says it is \"{named}\", not Brightfix";
        }

        // Compared in whole versions. The file's own version also carries a
        // build number, which the promise in the manifest never does.
        var inFile = ThreeParts(fileVersion);
        if (inFile != ThreeParts(promised))
        {
            return $"it is version {inFile}, but the update information promised {ThreeParts(promised)}";
        }

        // Refuses a file that is no newer than the running copy even when the manifest promised
        // exactly that version. An update can therefore never reinstall or downgrade.
        if (inFile <= ThreeParts(current))
        {
            return $"it is version {inFile}, which is not newer than this copy ({ThreeParts(current)})";
        }

        return null;
    }

    /// <summary>Never carries a build number, so every comparison is between versions people see.</summary>
    private static Version ThreeParts(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>
    /// Chooses the package by install layout: the Setup installer for an
    /// installed copy, the portable executable for a portable one. A URL or
    /// hash the packaging did not publish must not quietly substitute the
    /// other layout, so a missing field refuses rather than falls back.
    /// </summary>
    internal static UpdatePackage? ChoosePackage(UpdateManifest manifest, bool installedCopy, out UpdateDownloadResult? refusal)
    {
        refusal = null;

        if (!Version.TryParse(manifest.Version, out var published))
        {
            refusal = new UpdateDownloadResult(UpdateDownloadStatus.DownloadFailed, "The update information could not be read.", null, null);
            return null;
        }

        string? url;
        string? hash;
        long size;
        string file;

        // The portable fields and the installer fields are never mixed. Each layout reads only its
        // own URL, hash and size.
        if (!installedCopy)
        {
            url = manifest.DownloadUrl;
            hash = manifest.Sha256;
            size = manifest.SizeBytes;
            file = $"LanviVan-{published}.exe";
        }
        else
        {
            url = manifest.InstallerUrl;
            hash = manifest.InstallerSha256;
            size = manifest.InstallerSizeBytes;
            file = $"Brightfix-Setup-{published}.exe";
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            refusal = new UpdateDownloadResult(
                UpdateDownloadStatus.DownloadFailed,
                installedCopy
                    ? "This update was published without an installer, so it cannot update a copy installed in Program Files."
                    : "This update was published only as an installer, which a portable copy does not use. Download the installer to update.",
                null, null);
            return null;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var validated) || validated.Scheme != Uri.UriSchemeHttps)
        {
            refusal = new UpdateDownloadResult(UpdateDownloadStatus.DownloadFailed, "The download address is not a secure https address.", null, null);
            return null;
        }

        // A missing hash is reported as HashMismatch, so the download never starts without a value
        // to compare.
        if (string.IsNullOrWhiteSpace(hash))
        {
            refusal = new UpdateDownloadResult(
                UpdateDownloadStatus.HashMismatch,
                "The update has no checksum published, so it was not downloaded.",
                null, null);
            return null;
        }

        // The URL is passed on in its normalised absolute form and the hash with spaces trimmed. A
        // zero size is kept, and DownloadAsync turns it into the general ceiling.
        return new UpdatePackage(
            validated.AbsoluteUri, hash.Trim(), size, file, installedCopy);
    }

    /// <summary>
    /// The signature on the copy that is running, used to recognise updates
    /// from the same issuer. Null when the running path is unavailable.
    /// </summary>
    private static SignatureCheck? RunningCopySignature()
    {
        var running = Environment.ProcessPath;
        // Checked offline because only the signer's identity is wanted here. A network failure
        // must not change which publisher is accepted.
        return string.IsNullOrWhiteSpace(running) ? null : AuthenticodeVerifier.Verify(running, checkRevocation: false);
    }

    /// <summary>
    /// Arguments for the publisher's Setup build, with the log file it should
    /// write.
    /// </summary>
    internal static string InstallerArguments(string logPath) =>
        $"{InstallerSwitches} /LOG=\"{logPath}\"";

    /// <summary>
    /// Starts the verified update: the publisher's Setup build for an
    /// installer, or the swap of the single file otherwise. Neither starts
    /// without a file that was verified.
    /// </summary>
    public bool LaunchUpdate(UpdateDownloadResult download)
    {
        // Checked again here: a portable copy is never updated in place.
        var refusal = SelfUpdateRefusal(LogPaths.Current);
        if (refusal is not null)
        {
            _logger.Warning("Not installing the update: this is a portable copy.", ModuleId, refusal);
            return false;
        }

        // IsSuccess and a non-empty path are both required. A result from any failed or refused
        // download cannot launch.
        if (!download.IsSuccess || string.IsNullOrWhiteSpace(download.FilePath))
        {
            _logger.Warning("There is no verified update to install.", ModuleId);
            return false;
        }

        // IsInstaller was set from the install layout in ChoosePackage, so the package type
        // follows this copy's layout and not the file name.
        if (!download.IsInstaller)
        {
            return LaunchPortableSwap(download.FilePath);
        }

        return LaunchInstaller(download.FilePath);
    }

    private bool LaunchInstaller(string installerPath)
    {
        try
        {
            LogPaths.EnsureCreated();
            // The local time in the name gives each run its own log file, to the second.
            var log = Path.Combine(LogPaths.Logs, $"setup-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            var arguments = InstallerArguments(log);

            // Runs elevated through UAC. When the staff member declines the prompt, Process.Start
            // throws and the catch below returns false.
            Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                // Started from the folder it was downloaded to.
                WorkingDirectory = Path.GetDirectoryName(installerPath) ?? LogPaths.Updates
            });

            _logger.Action("Started the installer for the update", ModuleId,
                $"{installerPath} {arguments}",
                "Brightfix closes, the installer replaces it and opens the new version");
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error("Could not start the installer for the update", ModuleId, ex);
            return false;
        }
    }

    private bool LaunchPortableSwap(string verifiedExePath)
    {
        try
        {
            var running = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(running))
            {
                _logger.Error("Could not work out where Brightfix is running from, so the update was not applied.", ModuleId);
                return false;
            }

            // The new copy does the swap: it is already running and verified,
            // so this copy can close and leave the file free to be replaced.
            // It runs elevated; the prompt says who is asking.
            Process.Start(new ProcessStartInfo
            {
                FileName = verifiedExePath,
                Arguments = $"--apply-update \"{running}\" {Environment.ProcessId}",
                UseShellExecute = true,
                Verb = "runas"
            });

            _logger.Action("Started the update", ModuleId,
                $"{verifiedExePath} --apply-update \"{running}\" {Environment.ProcessId}",
                "the current copy will close and the new version will start");
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error("Could not start the update", ModuleId, ex);
            return false;
        }
    }

    /// <summary>
    /// Run by the incoming copy of a portable update. Waits for the old copy
    /// to exit, replaces it with this running file, then starts it.
    /// </summary>
    public static async Task<bool> ApplyUpdateAsync(string targetExePath, int oldProcessId, ActionLogger logger)
    {
        try
        {
            try
            {
                // GetProcessById throws ArgumentException when the process has already exited, and
                // that is treated as "already gone". When the 30-second wait runs out, its
                // cancellation is not caught here. It reaches the outer catch, and the update is
                // not applied.
                using var old = Process.GetProcessById(oldProcessId);
                using var waiter = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await old.WaitForExitAsync(waiter.Token).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // The old copy has already gone.
            }

            var self = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(self))
            {
                return false;
            }

            // Each update overwrites the ".previous" copy, so only the version just replaced is
            // kept.
            var rollback = targetExePath + ".previous";

            try
            {
                if (File.Exists(targetExePath))
                {
                    File.Copy(targetExePath, rollback, overwrite: true);
                }
            }
            catch (Exception exception)
            {
                // A lock or an antivirus scan can hold the file here. This is
                // reported but does not decide the whole update.
                logger.Warning("Could not keep a copy of the previous version.", ModuleId, exception.Message);
            }

            // The old process has exited, but an antivirus scan or the search
            // indexer can still hold the handle for a moment after that.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    File.Copy(self, targetExePath, overwrite: true);
                    break;
                }
                catch (IOException) when (attempt < 9)
                {
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }

            logger.Action("Applied the update", ModuleId, null,
                $"replaced {targetExePath}, previous version kept at {rollback}", 0);

            // The update counts as applied even when it cannot be reopened. The file is already in
            // place.
            if (!OpenThroughUserShell(targetExePath, logger))
            {
                // No desktop shell to reopen it through.
                logger.Info("The update is in place. Open Brightfix again to use it.", ModuleId);
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.Error("Could not apply the update", ModuleId, ex);
            return false;
        }
    }

    /// <summary>
    /// Reopens a portable update through the signed-in user's own shell, so
    /// it starts on that desktop rather than in the incoming copy's session.
    /// </summary>
    private static bool OpenThroughUserShell(string path, ActionLogger logger)
    {
        // GetShellWindow is non-null once explorer.exe owns the desktop and
        // null where no shell is running at all.
        if (GetShellWindow() == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            // Started through explorer.exe, so the new copy is opened by the user's shell and is
            // not a child of this elevated process.
            Process.Start(new ProcessStartInfo
            {
                FileName = explorer,
                Arguments = $"\"{path}\"",
                UseShellExecute = false
            });

            logger.Action("Reopened Brightfix through the signed-in user's desktop", ModuleId,
                $"{explorer} \"{path}\"", "Windows asks for administrator rights as it does for any launch");
            return true;
        }
        catch (Exception exception)
        {
            logger.Warning("Could not reopen Brightfix.", ModuleId, exception.Message);
            return false;
        }
    }

    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken = default)
    {
        // FileShare.Read lets other readers, such as a virus scanner, open the file while it is
        // hashed, but not writers.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        // Upper-case hex without separators, which is the form compared with the published hash.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// A failed delete is ignored, so cleaning up never replaces the result being reported.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Nothing more can be done.
        }
    }
}
