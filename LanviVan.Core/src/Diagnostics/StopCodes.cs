/*
 * Turns a numeric Windows stop code into a named, plain-English entry and a suggested next step. A
 * fixed table of StopCodeInfo records is the single source of entries. A dictionary keyed by code
 * is built from it once, when the class is first used. Lookup runs every code through Normalize
 * before reading that dictionary, so the leading-1 form of a code still matches. Label and
 * StopCodeInfo.Hex share one formatter, so every printed code has the same eight-digit shape.
 * NextStep and AreaWord turn a CrashArea into text, and any area they do not name gets the System
 * File Repair advice and the word System.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanviVan.Core.Diagnostics;

/// <summary>
/// Plain-English notes on Windows stop codes (bug checks), so a stop code reads the same wherever
/// it turns up. Each note is a line or two saying what was going on.
/// </summary>
public sealed record StopCodeInfo(uint Code, string Name, CrashArea Area, string Plain)
{
    /// <summary>
    /// Formats the raw Code as stored, not a normalized one. Every table entry is already below
    /// 0x10000000, so it reads like 0x00000124.
    /// </summary>
    public string Hex => StopCodes.Hex(Code);
}

/// <summary>
/// Every member is static. The table and its index are built once by the type initializer and are
/// not changed afterwards, so repeated lookups always see the same entries.
/// </summary>
public static class StopCodes
{
    /// <summary>Microsoft's own page.</summary>
    public const string ReferenceLink = "https://learn.microsoft.com/windows-hardware/drivers/debugger/bug-check-code-reference2";

    /// <summary>
    /// Hands out the table array itself, in the order it is declared, which runs in ascending code
    /// order. It is the same array that ByCode indexes, so listing and lookup cannot disagree about
    /// which codes are known.
    /// </summary>
    public static IReadOnlyList<StopCodeInfo> All => Table;

    /// <summary>
    /// Some tools print the code with a leading 1, as 0x1000007E rather than 0x0000007E.
    /// The rest is the original code.
    /// </summary>
    public static uint Normalize(uint code)
        => (code & 0xF0000000) == 0x10000000 ? code & 0x0FFFFFFF : code;

    /// <summary>
    /// Strips the leading-1 form first, so 0x1000007E finds SYSTEM_THREAD_EXCEPTION_NOT_HANDLED
    /// stored under 0x0000007E. Any code not in the table gives null, because GetValueOrDefault
    /// returns the default of a reference type. Callers have to handle that null, as Label does.
    /// </summary>
    public static StopCodeInfo Lookup(uint code) => ByCode.GetValueOrDefault(Normalize(code));

    /// <summary>
    /// The X8 format pads to eight uppercase hex digits under the invariant culture, so 0xD1
    /// becomes 0x000000D1. The largest uint, 0xFFFFFFFF, fills the eight digits exactly, so the
    /// output is always ten characters.
    /// </summary>
    public static string Hex(uint code) => "0x" + code.ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>"DRIVER_IRQL_NOT_LESS_OR_EQUAL (0x000000D1)" or "Stop code 0x0000C420" when unknown.</summary>
    public static string Label(uint code)
    {
        // Lookup normalizes internally, but the code passed in here stays untouched for printing
        // below.
        StopCodeInfo info = Lookup(code);
        // Unknown codes fall back to the generic Stop code prefix. Known ones print the code as
        // the caller gave it, not the normalized one. For example, 0x1000007E yields
        // SYSTEM_THREAD_EXCEPTION_NOT_HANDLED (0x1000007E), keeping the leading 1.
        return info is null ? "Stop code " + Hex(code) : info.Name + " (" + Hex(code) + ")";
    }

    /// <summary>The single most useful thing to try, by the area this crash usually points at.</summary>
    public static string NextStep(CrashArea area) => area switch
    {
        CrashArea.Driver   => "Think about what was added or updated just before this started. Update that driver from the "
                              + "maker's website, or roll it back in Device Manager. Optional driver updates in Windows Update are worth a look too.",
        CrashArea.Memory   => "Test the memory with Windows Memory Diagnostic (Memory and Devices has a button for it). If you added "
                              + "memory or turned on an XMP or EXPO profile in the BIOS, try without it.",
        CrashArea.Disk     => "Back up your files first. Then run Disk Check, and look at the drive's health in Memory and Devices.",
        CrashArea.Hardware => "Check that the fans and vents are clean and the computer is not overheating. Turn off any "
                              + "overclocking, including XMP or EXPO memory profiles, and update the BIOS from the maker's website.",
        CrashArea.Graphics => "Update the graphics driver from NVIDIA, AMD or Intel, or roll it back if this started after an "
                              + "update. Check the graphics card is not overheating.",
        CrashArea.Power    => "Update the chipset, graphics and network drivers and the BIOS from the computer maker's website. "
                              + "If it happens when going to sleep or waking, try a full shut down instead of sleep for a few days to confirm.",
        _                  => "Run System File Repair. If a Windows update came just before this started, Update Doctor can check it.",
    };

    /// <summary>The area name as a person would say it.</summary>
    public static string AreaWord(CrashArea area) => area switch
    {
        CrashArea.Driver   => "Driver",
        CrashArea.Memory   => "Memory",
        CrashArea.Disk     => "Disk",
        CrashArea.Hardware => "Hardware",
        CrashArea.Graphics => "Graphics",
        CrashArea.Power    => "Power",
        _                  => "System",
    };

    /// <summary>
    /// Each Code here must be unique, because ToDictionary below throws on a duplicate key. That
    /// throw would surface as a type-initialization failure the first time any StopCodes member is
    /// used. Entries must also be stored without the leading 1, since Lookup normalizes its input
    /// and could never reach a key of that form. The CrashArea on each entry decides which NextStep
    /// advice and AreaWord apply to it.
    /// </summary>
    private static readonly StopCodeInfo[] Table =
    {
        new(0x0000000A, "IRQL_NOT_LESS_OR_EQUAL", CrashArea.Driver,
            "A driver used memory it was not allowed to touch."),
        new(0x00000019, "BAD_POOL_HEADER", CrashArea.Memory,
            "Windows found its own memory bookkeeping damaged, usually by a driver."),
        new(0x0000001A, "MEMORY_MANAGEMENT", CrashArea.Memory,
            "Windows found a serious memory problem. Faulty memory or a bad driver are the usual causes."),
        new(0x0000001E, "KMODE_EXCEPTION_NOT_HANDLED", CrashArea.Driver,
            "A driver ran into an error it could not handle."),
        new(0x00000024, "NTFS_FILE_SYSTEM", CrashArea.Disk,
            "Windows had a problem reading or writing the drive's file system."),
        new(0x0000003B, "SYSTEM_SERVICE_EXCEPTION", CrashArea.Driver,
            "A driver or system file failed while Windows was running it."),
        new(0x0000004E, "PFN_LIST_CORRUPT", CrashArea.Memory,
            "Windows' list of memory pages was damaged, often by faulty memory or a driver."),
        new(0x00000050, "PAGE_FAULT_IN_NONPAGED_AREA", CrashArea.Memory,
            "Windows looked for something in memory that was not there. Faulty memory, a driver or antivirus can cause it."),
        new(0x0000007A, "KERNEL_DATA_INPAGE_ERROR", CrashArea.Disk,
            "Windows could not read part of itself back from the drive."),
        new(0x0000007B, "INACCESSIBLE_BOOT_DEVICE", CrashArea.Disk,
            "Windows lost access to the drive it starts from."),
        new(0x0000007E, "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", CrashArea.Driver,
            "A driver ran into an error it could not handle."),
        new(0x0000007F, "UNEXPECTED_KERNEL_MODE_TRAP", CrashArea.Hardware,
            "The processor hit a fault Windows could not recover from. Hardware or overclocking is often behind it."),
        new(0x00000080, "NMI_HARDWARE_FAILURE", CrashArea.Hardware,
            "The hardware itself reported a fault."),
        new(0x0000009C, "MACHINE_CHECK_EXCEPTION", CrashArea.Hardware,
            "The processor reported a hardware error."),
        new(0x0000009F, "DRIVER_POWER_STATE_FAILURE", CrashArea.Power,
            "A driver did not respond while the computer was going to sleep, waking or shutting down."),
        new(0x000000A0, "INTERNAL_POWER_ERROR", CrashArea.Power,
            "Windows' power management ran into a fatal error."),
        new(0x000000BE, "ATTEMPTED_WRITE_TO_READONLY_MEMORY", CrashArea.Driver,
            "A driver tried to change memory that is read only."),
        new(0x000000C2, "BAD_POOL_CALLER", CrashArea.Driver,
            "A driver asked for memory in a way that is not allowed."),
        new(0x000000C4, "DRIVER_VERIFIER_DETECTED_VIOLATION", CrashArea.Driver,
            "Driver Verifier caught a driver breaking the rules. Someone has turned on driver testing."),
        new(0x000000C5, "DRIVER_CORRUPTED_EXPOOL", CrashArea.Driver,
            "A driver damaged Windows' shared memory."),
        new(0x000000D1, "DRIVER_IRQL_NOT_LESS_OR_EQUAL", CrashArea.Driver,
            "A driver used memory it was not allowed to touch. Network, graphics and antivirus drivers are common causes."),
        new(0x000000E2, "MANUALLY_INITIATED_CRASH", CrashArea.System,
            "The crash was started on purpose, with a key combination or a debugging tool."),
        new(0x000000ED, "UNMOUNTABLE_BOOT_VOLUME", CrashArea.Disk,
            "Windows could not open the drive it starts from."),
        new(0x000000EF, "CRITICAL_PROCESS_DIED", CrashArea.System,
            "A part of Windows that must always run stopped unexpectedly."),
        new(0x000000F4, "CRITICAL_OBJECT_TERMINATION", CrashArea.Disk,
            "A part of Windows that must always run stopped. A drive that stops responding is a common cause."),
        new(0x000000FC, "ATTEMPTED_EXECUTE_OF_NOEXECUTE_MEMORY", CrashArea.Driver,
            "A driver tried to run code from memory that only holds data."),
        new(0x00000101, "CLOCK_WATCHDOG_TIMEOUT", CrashArea.Hardware,
            "One processor core stopped responding. Overclocking, heat or the BIOS are common causes."),
        new(0x00000116, "VIDEO_TDR_FAILURE", CrashArea.Graphics,
            "The graphics card stopped responding and could not be restarted."),
        new(0x00000117, "VIDEO_TDR_TIMEOUT_DETECTED", CrashArea.Graphics,
            "The graphics card stopped responding for a while."),
        new(0x00000119, "VIDEO_SCHEDULER_INTERNAL_ERROR", CrashArea.Graphics,
            "The graphics system ran into a fatal error."),
        new(0x00000124, "WHEA_UNCORRECTABLE_ERROR", CrashArea.Hardware,
            "The hardware reported an error it could not correct: processor, memory or a card. Heat and overclocking are common causes."),
        new(0x0000012B, "FAULTY_HARDWARE_CORRUPTED_PAGE", CrashArea.Memory,
            "Windows found memory that was changed by faulty hardware."),
        new(0x00000133, "DPC_WATCHDOG_VIOLATION", CrashArea.Driver,
            "A driver took too long to finish its work. Storage and graphics drivers are common causes."),
        new(0x00000139, "KERNEL_SECURITY_CHECK_FAILURE", CrashArea.Driver,
            "Windows found its own data damaged, usually by a driver."),
        new(0x0000013A, "KERNEL_MODE_HEAP_CORRUPTION", CrashArea.Driver,
            "A driver damaged Windows' memory."),
        new(0x00000144, "BUGCODE_USB3_DRIVER", CrashArea.Driver,
            "The USB 3 driver ran into a fatal error, often because of a USB device or hub."),
        new(0x0000014F, "PDC_WATCHDOG_TIMEOUT", CrashArea.Power,
            "Something did not respond while the computer was going into or out of sleep."),
        new(0x00000154, "UNEXPECTED_STORE_EXCEPTION", CrashArea.Disk,
            "Windows could not read memory it had compressed or stored on the drive. Drive health is worth checking."),
    };

    /// <summary>
    /// Must stay below Table, because static field initializers run in text order. Placed here, it
    /// sees Table already filled. Moved above Table, it would pass a null source to ToDictionary,
    /// and the type would fail to initialize.
    /// </summary>
    private static readonly Dictionary<uint, StopCodeInfo> ByCode = Table.ToDictionary(c => c.Code);
}
