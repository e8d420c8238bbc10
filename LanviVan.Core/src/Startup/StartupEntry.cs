using LanviVan.Core.Platform;

namespace LanviVan.Core.Modules;

/// <summary>
/// Where a Run or Startup folder entry lives. Stored by number in undo records, so the values
/// never change once released; new places are added after these.
/// </summary>
public enum StartupLocation
{
    MachineRun64 = 0,
    MachineRun32 = 1,
    UserRun64 = 2,
    UserStartupFolder = 3,
    CommonStartupFolder = 4
}

/// <summary>
/// One Run key value or Startup folder item, with the StartupApproved value Windows keeps its
/// on/off switch in. The signature is filled in after reading, by several workers at once, so it
/// is settable.
/// </summary>
public sealed class StartupEntry
{
    /// <summary>The Run value's name, or the Startup folder file's name without its extension.</summary>
    public required string Name { get; init; }

    /// <summary>The command as written, or the Startup folder file's full path.</summary>
    public required string Command { get; init; }

    public required StartupLocation Location { get; init; }

    public bool Enabled { get; init; }

    /// <summary>The program file it runs, when that could be worked out.</summary>
    public string? ImagePath { get; init; }

    /// <summary>The shortcut it goes through, if any.</summary>
    public string? ShortcutPath { get; init; }

    public ShortcutTargetKind ShortcutKind { get; init; }

    /// <summary>The app a packaged-app shortcut opens.</summary>
    public string? AppUserModelId { get; init; }

    /// <summary>The StartupApproved key that holds the switch, e.g. <c>HKLM\SOFTWARE\...\StartupApproved\Run</c>.</summary>
    public required string ApprovedKeyPath { get; init; }

    public required string ApprovedValueName { get; init; }

    public SignatureInfo Signature { get; set; } = SignatureInfo.Unsigned;

    public bool IsMicrosoftSigned => Signature.IsMicrosoft;

    /// <summary>Where the entry lives, in plain words.</summary>
    public string LocationDescription => Location switch
    {
        StartupLocation.MachineRun64 => "Run key for everyone on this PC",
        StartupLocation.MachineRun32 => "Run key for 32-bit programs, for everyone on this PC",
        StartupLocation.UserRun64 => "Run key for the signed-in person",
        StartupLocation.UserStartupFolder => "Startup folder of the signed-in person",
        StartupLocation.CommonStartupFolder => "Startup folder for everyone on this PC",
        _ => "Another startup place"
    };
}
