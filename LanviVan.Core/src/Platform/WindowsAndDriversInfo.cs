namespace LanviVan.Core.Platform;

/// <summary>
/// What the Windows and drivers section shows: the update times Windows itself reports,
/// whether a restart is waiting, the PC and the maker apps found on it.
/// </summary>
public sealed record WindowsAndDriversInfo(
    UpdateTimes Updates,
    bool? RestartPending,
    string? Maker,
    string? Model,
    string? BiosVersion,
    DateTime? BiosDate,
    IReadOnlyList<MakerApp> MakerApps
);

/// <summary>
/// English wording for the card.
/// </summary>
public static class WindowsAndDriversWording
{
    /// <summary>Card title.</summary>
    public const string Title = "Windows and drivers";

    /// <summary>Primary button: the Windows Update Check for updates page.</summary>
    public const string CheckButton = "Check for Windows updates";

    /// <summary>URI for the Windows Update Check for updates page.</summary>
    public const string CheckPage = "ms-settings:windowsupdate-action";

    /// <summary>What the optional driver updates are.</summary>
    public const string DriversLine =
        "Windows Update also offers driver updates for this PC. Optional ones wait for you to choose them.";

    /// <summary>Driver-and-firmware page button text.</summary>
    public const string DriversButton = "See optional driver updates";

    /// <summary>URI for the Windows Update driver-and-firmware page.</summary>
    public const string DriversPage = "ms-settings:windowsupdate-optionalupdates";

    /// <summary>Browser note.</summary>
    public const string BrowsersLine =
        "Browsers update themselves. If one is out of date it shows in the list above and you can update it here.";

    /// <summary>Where driver and firmware updates come from.</summary>
    public const string NoDriverTools =
        "Driver and firmware updates come only from Windows Update or the PC maker's own app, and never install by themselves.";

    /// <summary>
    /// Offer line for the in-app driver tool; it promises that only ticked items are installed.
    /// </summary>
    public const string DriverToolLine =
        "Brightfix can look in Windows Update for drivers and firmware made for this PC, and install only the ones you tick.";

    public const string DriverToolButton = "Driver and firmware updates";

    /// <summary>
    /// "Windows last checked for updates <when> and installed updates <when>."
    /// </summary>
    public static string WindowsLine(UpdateTimes times)
    {
        // Both times missing gets its own sentence, because joining no parts would leave just ".".
        if (times.LastSearch is null && times.LastInstall is null)
        {
            return "Brightfix could not read when Windows last checked for updates.";
        }

        // With only an install time the sentence starts "last installed…", which is why the first
        // letter is capitalised below.
        List<string> parts = [];
        if (times.LastSearch is { } search)
        {
            parts.Add("Windows last checked for updates " + When(search));
        }

        if (times.LastInstall is { } install)
        {
            parts.Add("last installed updates " + When(install));
        }

        // Join puts "and" only between the two parts: "Windows last checked for updates today and
        // last installed updates yesterday."
        string sentence = string.Join(" and ", parts)! + ".";
        return char.ToUpper(sentence[0], System.Globalization.CultureInfo.CurrentCulture)
            + sentence[1..];
    }

    /// <summary>
    /// A restart line, or empty when there is nothing to report (the surface just collapses it).
    /// </summary>
    public static string RestartLine(bool? pending)
    {
        // Null means the state could not be read; the empty string lets the card drop the line
        // instead of guessing.
        return pending switch
        {
            true => "A restart is waiting to finish installing updates.",
            false => "No restart is waiting.",
            null => string.Empty,
        };
    }

    /// <summary>
    /// Where firmware updates come from, naming the PC maker when it is known.
    /// </summary>
    public static string FirmwareLine(string? maker)
    {
        // A blank or whitespace-only maker falls back to generic wording so the sentence stays
        // grammatical.
        string manufacturer = string.IsNullOrWhiteSpace(maker)
            ? "the maker of this PC"
            : maker!.Trim();

        return "Firmware updates come from " + manufacturer
            + ", through Windows Update or the maker's own app. Brightfix never installs one by itself, because a failed update can stop a PC from starting.";
    }

    /// <summary>
    /// "Maker Model. BIOS version A (dated D)."
    /// </summary>
    public static string PcLine(WindowsAndDriversInfo info)
    {
        // Blank parts are dropped so a missing maker or model leaves no stray space; if both are
        // blank the line starts "This PC".
        string identity = string.Join(" ", new[] { info.Maker, info.Model }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim()));

        // Only null counts as unknown here; a whitespace-only version trims to "BIOS version ".
        string bios = info.BiosVersion is { } version
            ? "BIOS version " + version.Trim()
            : "BIOS version unknown";
        string date = info.BiosDate is { } when
            ? ", dated " + when.ToString("d", System.Globalization.CultureInfo.CurrentCulture)
            : string.Empty;

        return (identity.Length == 0 ? "This PC" : identity) + ". " + bios + date + ".";
    }

    /// <summary>Button label for an opened maker app.</summary>
    public static string OpenText(MakerApp app)
    {
        return "Open " + app.Name;
    }

    /// <summary>
    /// The Details expander text: where the update times came from and what Windows Update
    /// reports about the PC.
    /// </summary>
    public static string Details(WindowsAndDriversInfo info)
    {
        // The date uses a fixed yyyy-MM-dd format, unlike the culture-formatted card line, so the
        // details text reads the same on any locale.
        string details = $"Update times from: {info.Updates.Source}. "
            + "Restart pending (servicing or Windows Update RebootRequired keys): "
            + $"{(info.RestartPending is {} restart ? (restart ? "yes" : "no") : "unknown")}. "
            + "Win32_ComputerSystem: " + (info.Maker ?? "?") + " / " + (info.Model ?? "?") + ". "
            + $"Win32_BIOS: {info.BiosVersion ?? "?"}{(info.BiosDate is { } bios ? $" ({bios:yyyy-MM-dd})" : string.Empty)}. ";

        return details + (info.MakerApps.Count == 0
            ? "No known PC maker app found."
            : "Maker apps: " + string.Join("; ", info.MakerApps.Select(a => a.Name + " (" + a.Target + ")")) + ".");
    }

    /// <summary>
    /// A relative day for anything within the last week, otherwise the date.
    /// </summary>
    private static string When(DateTime local)
    {
        // Compares calendar dates, not elapsed hours, so 23:00 yesterday is "yesterday" even an
        // hour later. A future date gives negative days and falls through to the dated form, as
        // does exactly 7 days.
        int days = (DateTime.Now.Date - local.Date).Days;
        return days switch
        {
            0 => "today",
            1 => "yesterday",
            > 1 and < 7 => $"{days} days ago",
            _ => "on " + local.ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture),
        };
    }
}
