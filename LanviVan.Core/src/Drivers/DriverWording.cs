using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Drivers;

/// <summary>Every word the driver page shows, drawn once.</summary>
/// <remarks>
/// Three things change someone's PC if the product says the wrong one: an install, a firmware update and a Dell tool's <c>/applyUpdates</c>. "The driver Microsoft has for this
/// device" and "this stamps your PC's firmware and the PC may not start afterwards" are not the same decision, and the wording says so.
/// </remarks>
public static class DriverWording
{
    /// <summary>The screen's name, also its card heading.</summary>
    public const string Name = "Driver and firmware updates";

    /// <summary>What it is and what it will not do, in one breath.</summary>
    public const string Description = "Looks in Windows Update for drivers and firmware made for this PC's devices, and installs only the ones you tick. Nothing is ticked for you, nothing installs by itself, and the PC is never restarted for you.";

    /// <summary>The line that says what this page may and may not undo.</summary>
    public const string RiskNote = "Reversible: most drivers can be rolled back with Undo. Firmware cannot be undone, so it asks again and needs the PC plugged in.";

    /// <summary>The card heading for "someone else decides which drivers this PC gets", which is <see cref="DriverSituation.Managed"/> or <see cref="DriverSituation.ServerRoleInstalled"/>.</summary>
    public const string Managed = "Your organization manages driver updates on this PC";

    /// <summary>What that means in practice. Names the three ways a PC ends up managed, because telling someone "a policy decides" is no use if they have not heard of Group Policy.</summary>
    public const string ManagedDetail = "A policy on this PC (Group Policy, Intune or WSUS) decides which drivers it gets, so Brightfix offers none and changes no Windows Update setting. Ask your IT team if a device needs a driver.";

    /// <summary>Asked when nothing at all is offered to this PC with the settings it has.</summary>
    public const string NothingFound = "Windows Update has no driver or firmware updates for this PC right now.";

    /// <summary>Why a firmware install is refused on battery. "Plug the PC in" is the plainest way to say it.</summary>
    public const string PlugIn = "Plug the PC in first. Firmware is only offered on mains power.";

    /// <summary>And when the battery is too low.</summary>
    public const string ChargeFirst = "Charge the battery above 50 percent first. Firmware is only offered then.";

    /// <summary>Beside a device no matching update exists for.</summary>
    public const string NotOfferedNow = "Not offered now";

    /// <summary>The card heading when Windows Update has a driver for the device in hand.</summary>
    public const string MatchFound = "Windows Update has a driver for this device";

    /// <summary>What that heading means underneath it.</summary>
    public const string MatchNote = "It is in the list below. Tick it and press Apply to install it.";

    /// <summary>The card heading when it does not.</summary>
    public const string NoMatch = "No driver in Windows Update";

    /// <summary>What that heading means. It names the other place a driver comes from, because "Microsoft has none" and "this device has no driver" are not the same sentence.</summary>
    public const string NoMatchNote = "Windows Update has no driver for this device right now. The company that made it may have one.";

    /// <summary>Why an update's tick box is locked. The license has to be accepted inside Windows Update, and Brightfix does not, since accepting a license on someone's behalf
    /// is not a thing a tick box does.</summary>
    public const string EulaNeeded = "Its license has to be accepted in Windows Update first, so Brightfix leaves it there.";

    /// <summary>The promise that Brightfix rebooting their PC for them never happens.</summary>
    public const string RestartNeeded = "Restart needed to finish. Brightfix never restarts the PC by itself: restart when you are ready.";

    /// <summary>Said when a second firmware update is ticked too.</summary>
    public const string OneFirmwareOnly = "Only one firmware update can run at a time. Tick one, run it, and restart before the next.";

    /// <summary>Said when a firmware update is ticked without its careful question being answered. The apply is refused outright rather than quietly leaving that update out of the
    /// batch.</summary>
    public const string FirmwareNeedsConfirmation = "A firmware update needs its careful question answered first, so nothing was installed.";

    /// <summary>The one thing on this page with no way back.</summary>
    public const string NoUndoForFirmware = "Firmware cannot be undone.";

    /// <summary>Said beside a driver that cannot be rolled back, so a tick box that looks active is not one that leads nowhere.</summary>
    public const string CannotRollBack = "This one cannot be rolled back.";

    /// <summary>The careful question firmware needs, and nothing can be ticked before it reads back.</summary>
    public const string FirmwareConfirmation = "This updates your PC's firmware, the software that starts the PC. It cannot be undone. "
        + "If power is lost during the update, the PC may not start. Keep it plugged in and do not turn it off during the restart.";

    /// <summary>Added to <see cref="FirmwareConfirmation"/> when the Windows drive is BitLocker-protected. A firmware update can make the PC ask for its BitLocker
    /// recovery key at the next startup, and Brightfix never suspends BitLocker.</summary>
    public const string BitLockerParagraph = "Your Windows drive is protected by BitLocker. Windows Update looks after BitLocker for its own updates, so Brightfix does not turn it off. Even so, a firmware update can make the PC ask for the BitLocker recovery key when it restarts. Make sure you can find the key first: in your Microsoft account online, on a printout or USB drive you saved, or with your organization's IT team.";

    /// <summary>The tick-box that turns the button on.</summary>
    public const string FirmwareTick = "I understand firmware cannot be undone and the PC must stay plugged in.";

    /// <summary>The BitLocker version of <see cref="FirmwareTick"/>.</summary>
    public const string FirmwareTickBitLocker = "My BitLocker recovery key is saved, and I understand firmware cannot be undone.";

    /// <summary>Read before installing drivers that include some with no way back, shown only when some of them would be left as they are, one or more.</summary>
    public static string NoRollbackParagraph(int count)
    {
        // Only a count of exactly one takes the singular sentence; zero or a negative count gets
        // the plural form, so callers show this paragraph only when the count is one or more.
        return count == 1
            ? "One of the ticked drivers cannot be rolled back, because its device has no driver now."
            : count + " of the ticked drivers cannot be rolled back, because their devices have no driver now.";
    }

    /// <summary>What an update is, the driver it would put in, and whose work that is, in one sentence, for the page and for the audit record.</summary>
    /// <remarks>
    /// "Replaces" names the dated version the PC's own listing holds, because a date is what tells it apart from the version on offer. Where the PC's own listing names no date or
    /// no driver, that is said as it is rather than guessed at.
    /// </remarks>
    public static string UpdateLine(DriverChangeState state)
    {
        // State is dereferenced straight away for its update, so a null state fails here by name
        // rather than as a null reference further down.
        ArgumentNullException.ThrowIfNull(state);
        DriverUpdateInfo update = state.Update;
        // Model comes before title, and blank or whitespace-only values are skipped, so a model of
        // "  " falls through to the title and only both blank gives "Device".
        string device = FirstText(update.DriverModel, update.Title) ?? "Device";
        string noun = state.IsFirmware ? device + " firmware" : device + " driver";
        // Provider is preferred to manufacturer because it names whose driver package this is;
        // with neither, the sentence still reads whole as "from its maker".
        string maker = FirstText(update.DriverProvider, update.DriverManufacturer) ?? "its maker";
        string version = update.DriverVerDate is { } writtenOn ? ", dated " + Day(writtenOn) : string.Empty;

        // Three cases: a previous driver with a date names that date, one without a date still
        // says it replaces something, and no previous driver at all says the device has none now.
        string previous = state.Previous is not { Date: { } onDeviceDate }
            ? state.Previous is null ? ", for a device that has no driver now" : ", replaces the driver it has now"
            : ", replaces the version from " + Day(onDeviceDate);

        // For example: "Touchpad driver, from Synaptics, dated 2024-03-01, replaces the version
        // from 2022-11-20."
        string line = noun + ", from " + maker + version + previous + ".";
        // Firmware is checked first so its no-undo line always wins; a firmware update never also
        // gets the rollback sentence, even when rollback is false.
        if (state.IsFirmware)
        {
            line += " " + NoUndoForFirmware;
        }
        else if (!state.CanRollBack)
        {
            line += " " + CannotRollBack;
        }
        
        return line;
    }

    /// <summary>What one update replaces, on the device's own words, for the audit record. An update whose device is not found has no device instance recorded, which is said as it is.</summary>
    public static string TargetLine(DriverChangeState state)
    {
        // Unlike UpdateLine there is no null guard here, so a null state throws a null reference
        // on this line.
        DriverUpdateInfo update = state.Update;
        // Each ID gets its own prefix, so IDs 5031 and 5032 give " KB5031, KB5032"; with none,
        // nothing is added, not an empty "KB".
        string kb = update.KbArticleIds.Count == 0 ? string.Empty : " KB" + string.Join(", KB", update.KbArticleIds);
        // Every unknown field of the current driver is written as "?" so the record keeps the same
        // shape and a gap shows as a gap rather than vanishing.
        string onDevice = state.Previous is { } current
            ? $"; now {current.Inf ?? "?"} {current.Version ?? "?"} {(current.Date is { } dated ? Day(dated) : "?")} from {current.Provider ?? "?"}"
            : "; no driver now";
        // Severity is left out entirely when blank, so records for updates with no MSRC rating
        // carry no empty "severity" field.
        return $"Windows Update {update.UpdateId}{kb}: {update.Title}; class {update.DriverClass ?? "?"}; hardware ID {update.DriverHardwareId ?? "?"}; "
            + $"device {state.DeviceInstanceId ?? "not found"}{onDevice}"
            + (string.IsNullOrWhiteSpace(update.MsrcSeverity) ? string.Empty : "; severity " + update.MsrcSeverity);
    }

    /// <summary>What the scan found, in one breath.</summary>
    public static string Summary(int drivers, int firmware, int heldBack)
    {
        // Only all three zero counts as nothing found; updates that are all held back still get a
        // sentence saying they exist but are not offered.
        if (drivers + firmware + heldBack == 0)
        {
            return NothingFound;
        }

        List<string> offered = [];
        if (drivers > 0)
        {
            offered.Add(drivers == 1 ? "1 driver update" : drivers + " driver updates");
        }

        if (firmware > 0)
        {
            offered.Add(firmware == 1 ? "1 firmware update" : firmware + " firmware updates");
        }

        // For example: drivers 2, firmware 0, held back 1 gives "Windows Update has 2 driver
        // updates. 1 more is not offered now."
        string line = offered.Count == 0 ? "No updates can be offered right now" : "Windows Update has " + string.Join(" and ", offered);
        if (heldBack > 0)
        {
            line += heldBack == 1 ? ". 1 more is not offered now" : ". " + heldBack + " more are not offered now";
        }

        return line + ".";
    }

    /// <summary>A day, in the form a parts supplier reads.</summary>
    public static string Day(DateTime date)
    {
        // The invariant culture and fixed pattern keep the date the same on every PC, whatever its
        // regional settings, so audit records compare as text.
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static string? FirstText(params string?[] values)
    {
        // The chosen value is trimmed so stray spaces in Windows Update metadata do not reach the
        // sentence.
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
    }
}
