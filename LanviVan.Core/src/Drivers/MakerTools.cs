using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanviVan.Core.Background;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Drivers;

/// <summary>A manufacturer's own driver tool that is already installed on this PC.</summary>
/// <remarks>
/// <para>
/// Brightfix only looks for one that is already installed, found at its known path under the Program Files folders, and only trusts it when it is signed by the company whose name
/// it was registered with. A folder that happens to carry the tool's name is not trusted on the strength of the name alone.
/// </para>
/// <para>
/// A tool that is found but not run carries the reason in <see cref="Unsupported"/>, so the row on the screen explains itself and says what to do instead.
/// </para>
/// </remarks>
public sealed record MakerTool(
    string Name,
    string Maker,
    IReadOnlyList<string> ProgramFilesPaths,
    IReadOnlyList<string> SignerNames,
    string? Unsupported = null)
{
    /// <summary>False when this tool is found but cannot be run, so the page says what to use instead rather than offering a button that would do nothing.</summary>
    public bool CanRun => Unsupported is null;
}

/// <summary>The commands the maker tools are driven through, written out where they can be read.</summary>
public static class MakerToolCommands
{
    /// <summary>The argument line a Dell Command Update <b>scan</b> runs with: silent, with its report and log in the given folder.</summary>
    public static string DellScan(string folder)
    {
        // The trailing backslash is trimmed from the report path because a backslash right before
        // the closing quote would escape the quote on the command line.
        return $"/scan -silent -report=\"{folder.TrimEnd('\\')}\" -outputLog=\"{Path.Combine(folder, "dcu-scan.log")}\"";
    }

    /// <summary>The argument line a Dell Command Update <b>apply</b> runs with: the chosen update types only, never a reboot, and a log Brightfix can give back.</summary>
    /// <remarks>
    /// <c>-reboot=disable</c> keeps the restart in the user's hands.
    /// </remarks>
    public static string DellApply(string folder, bool includeBiosAndFirmware)
    {
        // BIOS and firmware updates are named only when the caller has asked for them, so a
        // driver-only apply cannot touch the firmware.
        string types = includeBiosAndFirmware ? "bios,firmware,driver,application,others" : "driver,application,others";
        return $"/applyUpdates -silent -updateType={types} -reboot=disable -outputLog=\"{Path.Combine(folder, "dcu-apply.log")}\"";
    }
}

/// <summary>The manufacturer's own driver tools Brightfix knows where to look for.</summary>
public static class MakerTools
{
    /// <summary>The name of Dell's own driver tool.</summary>
    public const string DellCommandUpdate = "Dell Command Update";

    /// <summary>True when the publisher read back from a file's Authenticode signature is the maker this tool was registered with.</summary>
    /// <remarks>
    /// The subject is compared part by part rather than as a whole, because a signing certificate's subject is a comma list of fields, and the name may be its CN or its O.
    /// </remarks>
    public static bool SignedBy(string subject, MakerTool tool)
    {
        // An empty subject, which FoundMakerTool passes when the signature did not verify, is
        // never a match.
        if (string.IsNullOrWhiteSpace(subject))
        {
            return false;
        }

        // Splitting on commas also splits a quoted value that holds one, so such a name matches
        // only up to its first comma.
        List<string> parts = [.. subject.Split(',').Select(p => p.Trim())];
        // Only the first part with a given key is used, and surrounding quotes are removed, so
        // O="Dell Inc." compares as Dell Inc.
        string? On(string key) => parts.FirstOrDefault(p => p.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))?[(key.Length + 1)..].Trim().Trim('"');

        // A match on either CN or O is enough, and case is ignored; the name must still equal a
        // registered signer exactly, not just contain it.
        return new[] { On("CN"), On("O") }.Where(n => !string.IsNullOrWhiteSpace(n))
            .Any(n => tool.SignerNames.Any(s => string.Equals(s, n, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>What to look for, and what each one is signed by. Dell's is run; Lenovo's is found but not run.</summary>
    public static IReadOnlyList<MakerTool> Known { get; } =
    [
        new(DellCommandUpdate, "Dell",
            ["Dell\\CommandUpdate\\dcu-cli.exe"],
            ["Dell Inc", "Dell Inc.", "Dell Technologies Inc."]),
        new(Name: "Lenovo System Update", Maker: "Lenovo",
            ProgramFilesPaths: ["Lenovo\\System Update\\tvsu.exe"],
            SignerNames: ["Lenovo", "Lenovo (United States) Inc.", "Lenovo Group Limited"],
            Unsupported: "Its command line switches could not be checked against Lenovo's documentation, so Brightfix does not run it. Open it yourself from the Start menu.")
    ];
}

/// <summary>A maker tool that is installed on this PC, where it is, and that its file is genuine.</summary>
public sealed record FoundMakerTool(MakerTool Tool, string Path, string? ValidSignerSubject)
{
    /// <summary>True when the file is genuine and signed by the company this tool was registered with.</summary>
    public bool SignedByMaker => MakerTools.SignedBy(ValidSignerSubject ?? string.Empty, Tool);
}

/// <summary>
/// The real machine under a <see cref="MakerToolChecker"/>: where the tools live, whether a file is genuine, whether this PC can take firmware, and running one.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsMakerToolPlatform(ActionLogger logger) : IMakerToolPlatform
{
    public IReadOnlyList<FoundMakerTool> Find()
    {
        // On a 32-bit system both folders can be the same path, so duplicates are dropped before
        // probing to avoid checking one file twice.
        string[] roots = [.. new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath).Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase)];

        List<FoundMakerTool> found = [];
        foreach (MakerTool tool in MakerTools.Known)
        {
            // The path under the Program Files folders is the signal rather than the name.
            string? path = tool.ProgramFilesPaths.SelectMany(rel => roots.Select(r => Path.Combine(r, rel))).FirstOrDefault(File.Exists);
            // A tool that is not installed is left out of the result entirely, not returned as a
            // row with no path.
            if (path is not null)
            {
                // Every found file is verified and logged, including tools that are never run, so
                // the log shows what was seen and how its signature checked out.
                SignatureCheck signature = AuthenticodeVerifier.Verify(path, true);
                logger.Info($"{tool.Name} found at {path}: signature {signature.Status}, {signature.Subject ?? "no signer"}.", "maker-driver-tools");
                // A file that does not verify keeps no signer, so it is never counted as signed by its maker.
                found.Add(new FoundMakerTool(tool, path, signature.IsValid ? signature.Subject : null));
            }
        }

        return found;
    }

    public FirmwareConditions Conditions()
    {
        // The last condition is always null here; only the power source, battery level and whether
        // there is a battery are read from the machine.
        return new FirmwareConditions(PowerSource.IsOnAcPower(), PowerSource.BatteryPercent(), PowerSource.HasBattery(), null);
    }

    public Task<ProcessResult> RunAsync(string path, string arguments, TimeSpan timeout, CancellationToken cancellationToken)
    {
        return ProcessRunner.RunAsync(path, arguments, logger, "maker-driver-tools", timeout, cancellationToken);
    }
}
