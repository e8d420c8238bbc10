using System.Collections.Generic;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Portable;

/// <summary>
/// The words the app uses to say where it is running. Kept in Core, beside the thing
/// that decides (<see cref="DataRootInfo"/>), so every surface says the same thing and
/// the wording is testable without WPF.
/// </summary>
public static class PortableModeWording
{
    /// <summary>The badge and window label. Deliberately one word, so it reads the same everywhere.</summary>
    public const string BadgeText = "Portable";

    /// <summary>One line, for the window title and anything with a single line to give.</summary>
    public static string Title(DataRootInfo info) => info.Mode switch
    {
        DataRootMode.Portable => "Portable copy, records on the USB drive",
        DataRootMode.PortableFallback => "Portable copy, records on this PC for now",
        _ => "Installed on this PC"
    };

    /// <summary>A sentence, for the About page and anywhere there is room to explain.</summary>
    public static string Note(DataRootInfo info) => info.Mode switch
    {
        DataRootMode.Portable =>
            "Brightfix is running from a USB drive and keeps its logs, backups and reports there, in a folder " +
            "for each PC. It does not install anything, and it never updates itself on this PC.",
        DataRootMode.PortableFallback =>
            (info.Notice ?? "Brightfix could not save to the drive it runs from.") +
            " It still does not install anything, and it never updates itself on this PC.",
        _ =>
            "Brightfix keeps its logs, backups and reports in one folder that only administrators can change."
    };

    /// <summary>The folder this PC's records go in. The About page offers to open it.</summary>
    public static string DataFolder(DataRootInfo info) => info.MachineRoot;

    /// <summary>The badge's tool tip: the whole point, in a glance.</summary>
    public static string BadgeToolTip(DataRootInfo info) => info.Mode == DataRootMode.Portable
        ? $"Running from a USB drive. This PC's records are kept in {info.MachineRoot}."
        : $"Running from a USB drive. This time the records are on this PC, in {info.Root}.";

    /// <summary>
    /// The About page's technical detail block. No raw serial, no <c>\\?\</c> string: a
    /// support session may want to ask for this list over the phone, and "E:" beats both.
    /// </summary>
    public static IReadOnlyList<string> TechnicalDetails(DataRootInfo info)
    {
        // This per-PC folder is always the first line after the mode, so someone reading the list
        // aloud starts with the folder that matters most.
        var lines = new List<string>
        {
            $"Mode: {info.Mode}",
            $"This PC's records: {info.MachineRoot}"
        };

        // When the shared root and the per-PC root are the same folder, that path is listed once.
        // Because the comparison ignores case, paths that differ only in letter case count as the
        // same.
        if (!string.Equals(info.Root, info.MachineRoot, StringComparison.OrdinalIgnoreCase))
        {
            lines.Add($"Shared records (settings, update.json): {info.Root}");
        }

        lines.Add($"Runs from: {info.ExeFolder}, on {info.Drive.Words}");

        // The permissions line appears only for portable modes. An installed copy shows no
        // permissions line.
        if (info.IsPortable)
        {
            lines.Add(info.SupportsPermissions
                ? "Data folder permissions: locked to administrators"
                : "Data folder permissions: none, this drive cannot hold them");
        }

        // The notice detail is optional, and no line is added when it is null.
        if (info.NoticeDetail is not null)
        {
            lines.Add($"Note: {info.NoticeDetail}");
        }

        return lines;
    }
}
