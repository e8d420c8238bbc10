using System.Globalization;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Hardware;

/// <summary>
/// Advice on memory and devices, worked out from what the computer reports (<c>root\cimv2</c>,
/// <c>GlobalMemoryStatusEx</c>, <c>GetPhysicallyInstalledSystemMemory</c>, <c>Get-MMAgent</c> and the
/// System event log). It covers how fast the memory runs, how much of it Windows can use, the page file,
/// memory compression, any device Windows reports a problem with, screens, printers, drive wear and
/// battery health.
/// </summary>
public static class MemoryDevicesAdvisor
{
    public const string MemoryGroup = "Memory";
    public const string DevicesGroup = "Devices";

    public const string OptionalUpdatesPage = "ms-settings:windowsupdate-optionalupdates";

    /// <summary>
    /// Alberio's own page for driver and firmware updates, linked from a device that needs a driver.
    /// </summary>
    public const string DriverUpdatesLink = "alberio:tool/driver-updates";

    public const string AdvancedDisplayPage = "ms-settings:display-advanced";

    /// <summary>The page file fix is only offered with at least this much free on the Windows drive.</summary>
    public const long PageFileFreeSpaceNeeded = 2 * DiskSpace.GiB;

    /// <summary>The key the page file settings live under. The WMI write lands here.</summary>
    public const string MemoryManagementKey =
        @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";

    /// <summary>
    /// Shown before opening Windows Memory Diagnostic. The test runs before Windows starts and takes a
    /// long time, and it changes nothing on the computer.
    /// </summary>
    public const string MemoryTestConfirmation =
        "Windows Memory Diagnostic will open and ask whether to restart now or test the next time the " +
        "computer starts. If you choose to restart now, save your work first: everything that is open " +
        "closes, and the test runs before Windows starts. It can take from 20 minutes to over an hour with " +
        "a lot of memory, and the computer cannot be used until it finishes. The test changes nothing on " +
        "the computer, so there is nothing to undo.";

    public static HardwareReport Build(MemoryFacts memory, DeviceFacts devices)
    {
        var findings = new List<Finding>();
        var changes = new List<PlannedChange>();
        var warnings = new List<string>();

        AddMemory(memory, findings, changes, warnings);
        AddDevices(devices, findings, changes, warnings);

        return new HardwareReport(findings, changes, warnings);
    }

    private static void AddMemory(
        MemoryFacts facts,
        List<Finding> findings,
        List<PlannedChange> changes,
        List<string> warnings)
    {
        AddSpeed(facts, findings);
        AddChannels(facts, findings);
        AddUsable(facts, findings);
        bool faultsShown = AddErrors(facts, findings);
        AddPressure(facts, findings);
        AddPageFile(facts, findings, changes, warnings);
        AddCompression(facts, findings, changes);

        // Always offered, and the only change here that is not a setting. Nothing on the computer
        // is changed by it, so there is nothing to undo.
        changes.Add(new PlannedChange
        {
            Kind = ChangeKind.ProcessCommand,
            Group = MemoryGroup,
            Description = "Test my memory. Opens Windows Memory Diagnostic, which asks whether to restart " +
                          "now or test the next time the computer starts. The test runs before Windows and " +
                          "can take an hour.",
            Target = "mdsched.exe",
            IsReversible = false,
            Suggested = faultsShown,
            Selected = false,
            SecondConfirmation = MemoryTestConfirmation,
            Risk = RiskLevel.High,
            State = new MemoryTestChange(),
        });
    }

    /// <summary>The board class as the advice text understands it.</summary>
    private static string ProfileNameFor(string? processorName, PlatformMemoryLimit? limit)
    {
        // A known platform names its own profile. The name checks below are only the fallback.
        if (limit is not null)
        {
            return limit.ProfileName;
        }
        // Unknown processor. The name still tells us whose memory profile this is, because only
        // AMD calls theirs EXPO (DOCP is the Asus name for it).
        if (processorName is not null && processorName.Contains("AMD", StringComparison.OrdinalIgnoreCase))
        {
            return "EXPO (or DOCP)";
        }
        if (processorName is not null && processorName.Contains("Intel", StringComparison.OrdinalIgnoreCase))
        {
            return "XMP";
        }
        return "XMP or EXPO";
    }

    // ----------------------------------------------------------------------
    // Memory speed
    // ----------------------------------------------------------------------

    /// <summary>
    /// How the memory is running (<c>Win32_PhysicalMemory.ConfiguredClockSpeed</c>), set against the speed
    /// the sticks are rated for (read from their part numbers) and, where the processor is known, against
    /// what it is rated for with two and with four sticks.
    /// </summary>
    internal static void AddSpeed(MemoryFacts facts, List<Finding> findings)
    {
        var dimms = facts.Dimms;

        var clocks = dimms
            .Select(d => MemorySpeed.Normalise(d.Speed, d.ConfiguredClockSpeed, d.SmbiosMemoryType))
            .ToList();

        // Lowest, not first: sticks that are not matched do not all report the same speed, and the
        // lowest is the one the whole set has to run at.
        int actual = clocks.Where(c => c.ActualMts is > 0).Select(c => c.ActualMts!.Value).DefaultIfEmpty(0).Min();
        // Lowest reported standard speed across the sticks, for the same reason as the running
        // speed. Zero means none reported, and it is passed on as null so the detail line is left
        // out.
        int standard = clocks.Where(c => c.MaxMts is > 0).Select(c => c.MaxMts!.Value).DefaultIfEmpty(0).Min();

        // Both cases end here: no sticks listed, or sticks that all report no running speed.
        // DefaultIfEmpty(0) makes actual zero in either case, so the verdict below never sees a
        // zero speed.
        if (dimms.Count == 0 || actual <= 0)
        {
            findings.Add(new Finding
            {
                Key = "memory.speed",
                Group = MemoryGroup,
                Label = "Memory speed",
                Value = "Not reported",
                Severity = FindingSeverity.Info,
                Detail = facts.IsVirtualMachine
                    ? "Virtual machines do not report memory speed to Windows."
                    : "This computer's firmware does not report memory speed to Windows " +
                      "(Win32_PhysicalMemory.ConfiguredClockSpeed is empty).",
            });
            return;
        }

        // The first stick whose memory type is known decides the generation for the whole set.
        // Unknown is left only when no stick's type is recognised.
        MemoryGeneration generation = dimms
            .Select(d => MemorySpeed.Generation(d.SmbiosMemoryType))
            .FirstOrDefault(g => g != MemoryGeneration.Unknown);

        // The sticks can be from different kits, so the rated speed is read per part number.
        IReadOnlyList<DimmGroup> groups = MemorySpeed.Group(dimms);

        // Fastest rated kit by part number, or null when no part number gave a rating.
        // DefaultIfEmpty(0) keeps Max from throwing on an empty list, and the "is > 0" pattern
        // turns that zero into null.
        int? fastestKit = groups.Where(g => g.Rated is not null).Select(g => g.Rated!.Mts).DefaultIfEmpty(0).Max() is > 0 and var rated ? rated : null;
        // Highest standard speed any single stick reports, or null when none reported one. Unlike
        // the line above there is no DefaultIfEmpty, so this relies on the earlier check having
        // returned when there are no sticks.
        int? fastestStandardMts = clocks.Max(c => c.MaxMts) is > 0 and var clockMts ? clockMts : null;

        PlatformMemoryLimit? limit = MemorySpeed.LimitFor(facts.ProcessorName, generation);

        string profile = ProfileNameFor(facts.ProcessorName, limit);
        // The verdict takes the running speed, both ceilings (the fastest stick's reported speed
        // and the fastest rated kit), the stick count and the platform limit. The note texts below
        // read limit and fastestKit with "!", so they depend on Judge giving those verdicts only
        // when the value is present.
        SpeedVerdict verdict = MemorySpeed.Judge(actual, fastestStandardMts, fastestKit, dimms.Count, generation, limit);

        string actualText = MemorySpeed.Mts(actual);
        (string value, FindingSeverity severity, string? note) = verdict switch
        {
            SpeedVerdict.AtRated => (
                $"{actualText}, as rated",
                FindingSeverity.Good,
                "Running at the speed the sticks appear rated for."),
            SpeedVerdict.AtFourStickLimit => (
                $"{actualText}, working as designed",
                FindingSeverity.Info,
                $"{limit!.Platform} processors are rated for {MemorySpeed.Mts(limit.FourStickMts)} with four " +
                $"DDR5 sticks, so this speed is expected, not a fault."),
            SpeedVerdict.BelowFourStickLimit => (
                actualText,
                FindingSeverity.Warning,
                $"That is below the {MemorySpeed.Mts(limit!.FourStickMts)} {limit.Platform} processors are " +
                $"rated for with four DDR5 sticks. A BIOS update or the BIOS memory settings may help."),
            SpeedVerdict.FourSticksNoTable => (
                actualText,
                FindingSeverity.Info,
                $"Four DDR5 sticks often cannot run at the speed on the box. Processors are rated for less " +
                $"with four sticks than with two, so a lower speed is usually expected."),
            SpeedVerdict.AtStandardSpeed => (
                $"{actualText}, standard speed",
                FindingSeverity.Info,
                $"The sticks appear rated for {MemorySpeed.Mts(fastestKit!.Value)}. That speed needs a memory " +
                $"profile, {profile}, turned on in the BIOS. Processor makers count that as overclocking, so " +
                $"it is your choice."),
            SpeedVerdict.BelowRated => (
                actualText,
                FindingSeverity.Info,
                $"The sticks appear rated for {MemorySpeed.Mts(fastestKit!.Value)}. Mixed sticks, extra " +
                $"sticks or the BIOS memory settings can hold memory back."),
            _ => (actualText, FindingSeverity.Info, null),
        };

        // With one kit of matched sticks, say what two of them would do on this processor.
        if (groups.Count == 1 && verdict is SpeedVerdict.AtStandardSpeed or SpeedVerdict.BelowRated)
        {
            string? offer = TwoStickOption(groups, limit, profile);
            if (offer is not null)
            {
                // The offer is appended to the verdict note rather than replacing it. A null note
                // from the fallback arm takes the offer alone.
                note = note is null ? offer : note + " " + offer;
            }
        }

        findings.Add(new Finding
        {
            Key = "memory.speed",
            Group = MemoryGroup,
            Label = "Memory speed",
            Value = value,
            Severity = severity,
            Note = note,
            Detail = SpeedDetail(facts, clocks, actual, standard == 0 ? null : standard, groups, limit, generation),
        });

        // Only when there really is more than one kit; one entry here means the sticks are matched and
        // there is nothing to say about mixing them.
        if (groups.Count >= 2)
        {
            string kitsNote =
                "Sticks from different kits run at the speed of the slowest one, and often slower, because " +
                "the computer has to find settings that suit all of them.";
            // With four sticks at or below the processor's four-stick rating, the mix is not what
            // holds the speed back, so that is said here.
            if (verdict is SpeedVerdict.BelowFourStickLimit or SpeedVerdict.AtFourStickLimit)
            {
                kitsNote += " With four sticks the processor's own rating is the limit here, not the mix.";
            }
            string? offer = TwoStickOption(groups, limit, profile);
            if (offer is not null)
            {
                kitsNote += " " + offer;
            }

            findings.Add(new Finding
            {
                Key = "memory.kits",
                Group = MemoryGroup,
                Label = "Memory kits",
                Value = $"{groups.Count} different kits",
                Severity = FindingSeverity.Info,
                Note = kitsNote,
                Detail = string.Join(Environment.NewLine, groups.Select(DescribeGroup)),
            });
        }
    }

    /// <summary>
    /// What two matched sticks of one kit would mean on this processor, as a line that can be added to a
    /// finding already being reported. Null when it does not apply: an unknown platform, or no kit with
    /// at least two sticks of a known size.
    /// </summary>
    internal static string? TwoStickOption(
        IReadOnlyList<DimmGroup> groups,
        PlatformMemoryLimit? limit,
        string profile)
    {
        if (limit is null)
        {
            return null;
        }

        // Total installed across all kits. Sticks with an unknown size count as zero, so a missing
        // size can only make the memory given up look smaller, never larger.
        long installed = groups.Sum(g => (g.CapacityBytes ?? 0L) * g.Count);

        // The largest sticks that come at least two of a kind.
        DimmGroup? pair = groups
            .Where(g => g.Count >= 2 && g.CapacityBytes is > 0)
            .OrderByDescending(g => g.CapacityBytes)
            .FirstOrDefault();
        if (pair is null)
        {
            return null;
        }

        // Example: three 16 GB sticks give installed 48 GB and pairTotal 32 GB, so 16 GB is traded
        // for speed. With exactly two sticks left is zero, and the sentence ends without
        // mentioning a trade.
        long pairTotal = pair.CapacityBytes!.Value * 2;
        long left = installed - pairTotal;

        string offer = $"Two matched sticks could run faster: with only two of the {MemorySpeed.StickSize(pair.CapacityBytes)} " +
                       $"sticks ({MemorySpeed.StickSize(pairTotal)} in total), {limit.Platform} processors " +
                       $"are rated for {MemorySpeed.Mts(limit.TwoStickMts)}";
        // Only when those sticks appear rated above what two sticks are rated for on this processor.
        if (pair.Rated is not null && pair.Rated.Mts > limit.TwoStickMts)
        {
            offer += $", and those sticks appear rated for {MemorySpeed.Mts(pair.Rated.Mts)} with {profile} " +
                     $"turned on in the BIOS";
        }
        offer += left > 0
            ? ". That trades " + MemorySpeed.StickSize(left) + " of memory for speed, so it only helps " +
              "if you do not need all of it."
            : ".";
        return offer;
    }

    private static string DescribeGroup(DimmGroup group)
    {
        string part = group.PartNumber ?? "no part number";
        string rated = group.Rated is null
            ? "rated speed unknown"
            : $"appears rated for {MemorySpeed.Mts(group.Rated.Mts)}" +
              (group.Rated.CasLatency is int cl ? $" CL{cl}" : "") +
              $" ({group.Rated.Brand} part number)";

        return $"{group.Count} x {MemorySpeed.StickSize(group.CapacityBytes)} {part}: {rated}";
    }

    private static string SpeedDetail(
        MemoryFacts facts,
        IReadOnlyList<MemoryClock> clocks,
        int actual,
        int? standard,
        IReadOnlyList<DimmGroup> groups,
        PlatformMemoryLimit? limit,
        MemoryGeneration generation)
    {
        var lines = new List<string>
        {
            $"Running at {MemorySpeed.Mts(actual)} (Win32_PhysicalMemory.ConfiguredClockSpeed)" +
            (clocks.Any(c => c.FirmwareReportedMhz) ? ", doubled because this firmware reports MHz" : "") + ".",
        };

        if (standard is not null)
        {
            lines.Add($"Standard (JEDEC) speed the sticks report: {MemorySpeed.Mts(standard.Value)} " +
                      $"(Win32_PhysicalMemory.Speed). This is not what they run at.");
        }

        if (MemorySpeed.GenerationName(generation) is string name)
        {
            lines.Add($"Type: {name}, {Words.Count(facts.Dimms.Count, "stick", "sticks")}.");
        }

        lines.AddRange(groups.Select(DescribeGroup));

        if (limit is not null)
        {
            lines.Add($"{limit.Platform}: rated for {MemorySpeed.Mts(limit.TwoStickMts)} with two DDR5 sticks " +
                      $"and {MemorySpeed.Mts(limit.FourStickMts)} with four.");
        }

        lines.Add("Rated speeds are read from the part number and are a best guess, not a measurement.");

        return string.Join(Environment.NewLine, lines);
    }

    // ----------------------------------------------------------------------
    // Channels
    // ----------------------------------------------------------------------

    /// <summary>
    /// Windows does not report channel mode. It can often be read from the slot names the motherboard
    /// manufacturer uses, which is what <see cref="MemorySpeed.JudgeChannels"/> does. If the slots are
    /// unnamed this is simply left out rather than guessed.
    /// </summary>
    internal static void AddChannels(MemoryFacts facts, List<Finding> findings)
    {
        // Returning here leaves out the channels finding on virtual machines entirely, rather than
        // adding a finding that says nothing.
        if (facts.IsVirtualMachine)
        {
            // A virtual machine's slot names say nothing about channels, so nothing is said rather
            // than guessing.
            return;
        }

        ChannelVerdict verdict = MemorySpeed.JudgeChannels(facts.Dimms, facts.Slots);

        string slotNames = string.Join(Environment.NewLine, facts.Dimms
            .Select(d => (d.BankLabel + " " + d.DeviceLocator).Trim())
            .Where(s => s.Length > 0));

        string detail =
            $"{Words.Count(facts.Dimms.Count, "stick", "sticks")} in " +
            (facts.Slots is int slotCount ? Words.Count(slotCount, "slot", "slots") : "an unknown number of slots") +
            " (Win32_PhysicalMemoryArray.MemoryDevices). Windows does not report the channel mode, so this " +
            "is worked out from the stick count and slot names." +
            (slotNames.Length > 0 ? Environment.NewLine + slotNames : "");

        Finding? finding = verdict switch
        {
            ChannelVerdict.LikelyDual => new Finding
            {
                Value = "Likely dual channel",
                Severity = FindingSeverity.Good,
                Key = "memory.channels",
                Group = MemoryGroup,
                Label = "Memory channels",
                Detail = detail,
            },
            ChannelVerdict.LikelySingleOneStick => new Finding
            {
                Value = "Likely single channel",
                Severity = FindingSeverity.Warning,
                Note = "There is one memory stick. A second matching stick lets the processor use two " +
                       "channels, which is noticeably faster, most of all with built-in graphics.",
                Key = "memory.channels",
                Group = MemoryGroup,
                Label = "Memory channels",
                Detail = detail,
            },
            ChannelVerdict.LikelySingleSameChannel => new Finding
            {
                Value = "Likely single channel",
                Severity = FindingSeverity.Warning,
                Note = "The slot names suggest the sticks share one channel. The motherboard manual shows " +
                       "which slots to use (for two sticks it is often the second and fourth from the " +
                       "processor).",
                Key = "memory.channels",
                Group = MemoryGroup,
                Label = "Memory channels",
                Detail = detail,
            },
            ChannelVerdict.OnlyOneSlot => new Finding
            {
                Value = "One slot",
                Severity = FindingSeverity.Info,
                Note = "This computer has one memory slot, so there is nothing to change.",
                Key = "memory.channels",
                Group = MemoryGroup,
                Label = "Memory channels",
                Detail = detail,
            },
            _ => null,
        };

        if (finding is not null)
        {
            findings.Add(finding);
        }
    }

    // ----------------------------------------------------------------------
    // Usable memory
    // ----------------------------------------------------------------------

    /// <summary>
    /// How much memory Windows can use against how much is installed. A large gap is worth saying
    /// something about: common causes are a 32-bit copy of Windows, a maximum-memory limit in the
    /// boot configuration, or built-in graphics kept for itself in the BIOS.
    /// </summary>
    public static bool UsableGapIsLarge(long installed, long usable) =>
        installed > 0 && usable > 0 && usable < installed * 0.7 && (installed - usable) >= 1536L * 1024 * 1024;

    internal static void AddUsable(MemoryFacts facts, List<Finding> findings)
    {
        // If either figure is missing or zero, the finding is left out. This keeps the gap test
        // and the "x of y" text from working with a zero.
        if (facts.InstalledBytes is not > 0 || facts.UsableBytes is not > 0)
        {
            return;
        }

        long installed = facts.InstalledBytes.Value;
        long usable = facts.UsableBytes.Value;
        bool gap = UsableGapIsLarge(installed, usable);

        findings.Add(new Finding
        {
            Key = "memory.usable",
            Group = MemoryGroup,
            Label = "Usable memory",
            Value = $"{ByteSize.Format(usable)} of {MemorySpeed.StickSize(installed)}",
            Severity = gap ? FindingSeverity.Warning : FindingSeverity.Good,
            Note = gap
                ? "Windows can only use part of the memory installed. Common causes are a 32-bit copy of " +
                  "Windows, a maximum memory limit set in System Configuration (Boot, Advanced options), or " +
                  "built-in graphics set in the BIOS to keep a lot for itself."
                : null,
            Detail = $"Installed {ByteSize.Format(installed)} (GetPhysicallyInstalledSystemMemory), usable " +
                     $"{ByteSize.Format(usable)} (GlobalMemoryStatusEx). A little is always kept for hardware and " +
                     "built-in graphics.",
        });
    }

    // ----------------------------------------------------------------------
    // Errors and the last memory test
    // ----------------------------------------------------------------------

    /// <summary>
    /// Returns true when there is a reason to suggest the memory test, so the offer can be expanded
    /// rather than forcing the person to open the whole page to find it.
    /// </summary>
    internal static bool AddErrors(MemoryFacts facts, List<Finding> findings)
    {
        bool faultsShown = false;

        // Left out when the count could not be read.
        if (facts.HardwareErrorEvents is { } errors)
        {
            // "|=" so that either the error count or a failed last test makes the memory test
            // suggested. Neither clears the other.
            faultsShown |= errors > 0;
            findings.Add(new Finding
            {
                Key = "memory.errors",
                Group = MemoryGroup,
                Label = "Memory errors",
                Value = errors == 0 ? "None logged in 30 days" : $"{Words.Count(errors, "corrected hardware error", "corrected hardware errors")} in 30 days",
                Severity = errors == 0 ? FindingSeverity.Good : FindingSeverity.Warning,
                Note = errors == 0
                    ? null
                    : "Windows logged hardware errors that it corrected. They often come from memory running " +
                      "faster than it can manage, for example with an XMP or EXPO profile. Testing the memory " +
                      "is a good next step.",
                Detail = "WHEA-Logger events 47 and 19 in the System log over the last 30 days: " + errors + ". " +
                         "No logged errors proves little on ordinary (non-ECC) memory, which cannot notice its own mistakes. " +
                         "A memory test is the real check.",
            });
        }

        if (facts.LastMemoryTest is { } test)
        {
            faultsShown |= test.ErrorsFound;
            // The short date pattern follows the user's culture, because this text is shown to
            // them.
            string when = test.When.ToString("d", CultureInfo.CurrentCulture);
            findings.Add(new Finding
            {
                Key = "memory.test",
                Group = MemoryGroup,
                Label = "Last memory test",
                Value = test.ErrorsFound ? "Found problems on " + when : "No problems found on " + when,
                Severity = test.ErrorsFound ? FindingSeverity.Fault : FindingSeverity.Info,
                Note = test.ErrorsFound
                    ? "Windows Memory Diagnostic found a fault. Faulty memory causes crashes and damaged " +
                      "files. Back up your files, then contact the maker or test the sticks one at a time " +
                      "to find the bad one."
                    : null,
                Detail = "Latest Microsoft-Windows-MemoryDiagnostics-Results event in the System log.",
            });
        }

        return faultsShown;
    }

    // ----------------------------------------------------------------------
    // Memory pressure
    // ----------------------------------------------------------------------

    /// <summary>
    /// Whether what Windows has promised (committed) is close to what it can actually supply, which is
    /// system commit limit = physical memory + page file; together with the low-memory events already
    /// counted in the event log.
    /// </summary>
    internal static void AddPressure(MemoryFacts facts, List<Finding> findings)
    {
        if (facts.CommitBytes is not > 0 || facts.CommitLimitBytes is not > 0)
        {
            return;
        }

        // Example: commit 14 GB against a 16 GB limit is 87.5%, below 90, so this counts as
        // pressure only if a low-memory event was also logged. A low-memory count that could not
        // be read (null) counts as none.
        double percent = (double)facts.CommitBytes.Value * 100 / facts.CommitLimitBytes.Value;
        int? lowMemory = facts.LowMemoryEvents;
        bool pressure = percent >= 90 || (lowMemory ?? 0) > 0;

        var notes = new List<string>();
        if ((lowMemory ?? 0) > 0)
        {
            // The "!" is covered by the check above: lowMemory is above zero, so it is not null.
            notes.Add($"Windows warned it was running low on memory {Words.Count(lowMemory!.Value, "time", "times")} in the last 30 days.");
        }
        if (pressure)
        {
            notes.Add("Closing the programs at the top of the list in Advanced details helps. If it keeps " +
                      "happening, more memory is the real fix.");
        }

        // At most five programs are listed. A program with several processes is shown once with
        // its process count.
        string topPrograms = string.Join(Environment.NewLine, facts.TopPrograms.Take(5)
            .Select(p => p.Name +
                (p.Processes > 1 ? $" ({p.Processes} processes)" : "") +
                ": " + ByteSize.Format(p.PrivateBytes)));

        findings.Add(new Finding
        {
            Key = "memory.pressure",
            Group = MemoryGroup,
            Label = "Memory in use",
            Value = pressure
                ? $"Close to the limit ({percent:N0}%)"
                : $"{percent:N0}% of what Windows can hand out",
            Severity = pressure ? FindingSeverity.Warning : FindingSeverity.Good,
            Note = notes.Count == 0 ? null : string.Join(" ", notes),
            Detail = $"Commit charge {ByteSize.Format(facts.CommitBytes.Value)} of a {ByteSize.Format(facts.CommitLimitBytes.Value)} " +
                     $"limit (GetPerformanceInfo). Resource-Exhaustion-Detector event 2004 in 30 days: " +
                     $"{(lowMemory?.ToString(CultureInfo.CurrentCulture) ?? "could not be read")}." +
                     Environment.NewLine + "Programs holding the most memory:" + Environment.NewLine + topPrograms,
        });
    }

    // ----------------------------------------------------------------------
    // Page file
    // ----------------------------------------------------------------------

    /// <summary>
    /// The page file has three healthy shapes. A size set by hand, on any drive, is also left alone:
    /// Windows recommends the default settings and Alberio respects that. The failures are no page
    /// file at all, and one fixed at under 1 GB.
    /// </summary>
    public static PageFileState JudgePageFile(PageFileFacts? facts)
    {
        // Null facts and an unread automatic flag both give Unknown, and the caller then adds no
        // finding.
        if (facts?.AutomaticManaged is null)
        {
            return PageFileState.Unknown;
        }

        if (facts.AutomaticManaged == true)
        {
            return PageFileState.Automatic;
        }

        if (facts.Settings.Count == 0)
        {
            // No settings at all can still leave a page file in use, for example one set some
            // other way. That counts as set by hand, not as missing.
            return facts.InUse.Count > 0 ? PageFileState.Custom : PageFileState.NoPageFile;
        }

        // A size of zero to zero on a drive means Windows sizes it there, even though the automatic
        // flag reads false.
        //
        // Checked before the tiny rule on purpose: 0/0 is also under 1 GB, but telling someone a
        // system-managed page file is "very small" would be wrong about a perfectly healthy state.
        if (facts.Settings.Any(s => s.InitialMb == 0 && s.MaximumMb == 0))
        {
            return PageFileState.PerDriveAutomatic;
        }

        // Tiny only when every setting is fixed under 1 GB. One larger setting, or an unlimited
        // maximum of zero, makes it Custom.
        if (facts.Settings.All(s => s.MaximumMb > 0 && s.MaximumMb < 1024))
        {
            return PageFileState.TinyFixed;
        }

        return PageFileState.Custom;
    }

    internal static void AddPageFile(
        MemoryFacts facts,
        List<Finding> findings,
        List<PlannedChange> changes,
        List<string> warnings)
    {
        PageFileState state = JudgePageFile(facts.PageFile);
        if (state == PageFileState.Unknown)
        {
            return;
        }

        // Safe to use "!" here: Unknown is the only state that comes from null facts, and it
        // returned above.
        PageFileFacts pf = facts.PageFile!;
        string detail =
            "Win32_ComputerSystem.AutomaticManagedPagefile: " + pf.AutomaticManaged +
            Environment.NewLine + "Settings: " + (pf.Settings.Count == 0
                ? "none"
                : string.Join(", ", pf.Settings.Select(s => $"{s.Name} {s.InitialMb} to {s.MaximumMb} MB"))) +
            Environment.NewLine + "In use: " + (pf.InUse.Count == 0
                ? "none"
                : string.Join(", ", pf.InUse.Select(u => $"{u.Name} {u.AllocatedMb} MB")));

        (string value, FindingSeverity severity, string? note) = state switch
        {
            PageFileState.Automatic => ("Windows manages it", FindingSeverity.Good, null),
            PageFileState.PerDriveAutomatic => ("Windows sizes it", FindingSeverity.Good, null),
            PageFileState.Custom =>
                ("Set by hand", FindingSeverity.Info,
                 "The page file size was set by hand. That is fine if it was done on purpose."),
            PageFileState.NoPageFile =>
                ("Turned off", FindingSeverity.Warning,
                 "There is no page file. Without one, programs can close suddenly when memory runs short, " +
                 "and Windows cannot save details when it crashes."),
            _ =>
                ("Very small", FindingSeverity.Warning,
                 "The page file is fixed at under 1 GB. Programs can close suddenly when memory runs short."),
        };

        findings.Add(new Finding
        {
            Key = "memory.pagefile",
            Group = MemoryGroup,
            Label = "Page file",
            Value = value,
            Severity = severity,
            Note = note,
            Detail = detail,
        });

        // Only a missing or tiny page file gets the fix. Every other state is reported and left
        // alone.
        if (state is not (PageFileState.NoPageFile or PageFileState.TinyFixed))
        {
            return;
        }

        // An unknown free-space figure (null) does not block the offer. Only a known figure under
        // 2 GB does.
        if (pf.SystemDriveFreeBytes is long free && free < PageFileFreeSpaceNeeded)
        {
            warnings.Add(
                "The page file fix is not offered because the Windows drive has less than 2 GB free. " +
                "Free up space first.");
            return;
        }

        changes.Add(new PlannedChange
        {
            Kind = ChangeKind.RegistryWrite,
            Group = MemoryGroup,
            Subject = "Page file",
            Description = "Let Windows manage the page file. Windows picks the size and grows it when needed. " +
                          "Takes effect after a restart, and can be undone.",
            Target = MemoryManagementKey + @"\PagingFiles (through Win32_ComputerSystem.AutomaticManagedPagefile)",
            IsReversible = true,
            Risk = RiskLevel.Medium,
            Suggested = true,
            Selected = false,
            State = new PageFileChange(),
        });
    }

    // ----------------------------------------------------------------------
    // Memory compression
    // ----------------------------------------------------------------------

    /// <summary>
    /// Memory compression lets Windows keep more in RAM by compressing idle pages, and it is on by
    /// default. Some "optimiser" tools turn it off. It needs the SysMain Windows service, so while that
    /// service is off, turning compression back on is not offered.
    /// </summary>
    internal static void AddCompression(
        MemoryFacts facts,
        List<Finding> findings,
        List<PlannedChange> changes)
    {
        // Null means compression could not be read, so no finding and no change are added.
        if (facts.Compression is not { } enabled)
        {
            return;
        }

        findings.Add(new Finding
        {
            Key = "memory.compression",
            Group = MemoryGroup,
            Label = "Memory compression",
            Value = enabled ? "On" : "Off",
            Severity = enabled ? FindingSeverity.Info : FindingSeverity.Warning,
            Note = enabled
                ? null
                : "Memory compression lets Windows keep more in memory by packing what is not in " +
                  "use. It is on by default, and some \"optimiser\" tools turn it off." +
                  (facts.SysMainDisabled
                      ? " It needs the SysMain service, which is turned off here. Alberio does not " +
                        "change that service."
                      : ""),
            Detail = "Get-MMAgent, MemoryCompression.",
        });

        // Turning compression back on cannot do anything while the service it depends on stays off,
        // so the change is not offered there.
        if (enabled || facts.SysMainDisabled)
        {
            return;
        }

        changes.Add(new PlannedChange
        {
            Kind = ChangeKind.ProcessCommand,
            Group = MemoryGroup,
            Subject = "Memory compression",
            Description = "Turn memory compression back on. Windows packs memory that is not in use " +
                          "so more fits. Takes effect after a restart, and can be undone.",
            Target = "Enable-MMAgent -MemoryCompression",
            IsReversible = true,
            Risk = RiskLevel.Low,
            Suggested = true,
            Selected = false,
            State = new CompressionChange(),
        });
    }

    // ----------------------------------------------------------------------
    // Devices
    // ----------------------------------------------------------------------

    /// <summary>
    /// The plain name for a device, or, failing that, what it is. An empty name, or one that talks about
    /// memory or RAM, gives the fallback instead.
    /// </summary>
    public static string DeviceLabel(string? name, string fallback = "System device")
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return fallback;
        }

        // RAM is matched as a whole word so that names merely containing the letters, such as
        // "Frame", keep their name. "memory" is matched anywhere in the name.
        string[] words = name.Split([' ', ',', '(', ')', ':', '.', '-', '_'], StringSplitOptions.RemoveEmptyEntries);
        bool systemDevice = name.Contains("memory", StringComparison.OrdinalIgnoreCase) ||
                            words.Any(w => string.Equals(w, "RAM", StringComparison.OrdinalIgnoreCase));

        return systemDevice ? fallback : name.Trim();
    }

    /// <summary>
    /// The manufacturer shown beside a device name, or null where there is nothing honest to show.
    /// Device Manager groups system devices under "(Standard system devices)", and "Microsoft" is not the
    /// company whose support website would help, so both show nothing.
    /// </summary>
    private static string? MakerName(string? manufacturer)
    {
        if (string.IsNullOrWhiteSpace(manufacturer))
        {
            return null;
        }

        string name = manufacturer.Trim();
        // A leading bracket covers Device Manager's grouped names, such as "(Standard system
        // devices)".
        if (name.StartsWith('(') || name.Equals("Microsoft", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return name;
    }

    private static void AddDevices(
        DeviceFacts facts,
        List<Finding> findings,
        List<PlannedChange> changes,
        List<string> warnings)
    {
        // Only codes DeviceProblemCodes chooses to report are kept. This list also decides the
        // "All working" case and the problem numbering.
        var problems = facts.Problems.Where(p => DeviceProblemCodes.IsReported(p.Code)).ToList();
        int trouble = 0;

        // When devices could not be listed, neither "All working" nor any problem is claimed.
        // There is only a warning.
        if (!facts.DevicesReadable)
        {
            warnings.Add("Windows would not list its devices, so devices with problems could not be checked.");
        }
        else if (problems.Count == 0)
        {
            findings.Add(new Finding
            {
                Key = "devices.status",
                Group = DevicesGroup,
                Label = DevicesGroup,
                Value = "All working",
                Severity = FindingSeverity.Good,
                Detail = "No device in Device Manager reports a problem (Win32_PnPEntity.ConfigManagerErrorCode).",
            });
        }

        for (int i = 0; i < problems.Count; i++)
        {
            PnpProblem p = problems[i];
            DeviceProblemText text = DeviceProblemCodes.Describe(p.Code);
            string title = DeviceLabel(p.Name);
            string? maker = MakerName(p.Manufacturer);

            // Only Warning and worse count toward suggesting the rescan. Info-level codes are
            // listed but do not make it suggested.
            if (text.Severity >= FindingSeverity.Warning)
            {
                trouble++;
            }

            string explanation = text.Explanation;
            if (text.PointToOptionalUpdates)
            {
                explanation += maker is null
                    ? " Driver and firmware updates can look in Windows Update for a driver, or try the " +
                      "support website of the company that made it."
                    : $" Driver and firmware updates can look in Windows Update for a driver, or try " +
                      $"{maker}'s support website.";
            }

            findings.Add(new Finding
            {
                Key = $"devices.problem.{i + 1}",
                Group = DevicesGroup,
                Label = title,
                // The plain name already names the device, so the actual one is only added where
                // it says something the plain name leaves out.
                Value = title == p.Name.Trim() ? text.Short : text.Short + ": " + p.Name,
                Severity = text.Severity,
                Note = explanation,
                Detail = p.Name + Environment.NewLine +
                         "Class: " + (p.PnpClass ?? "unknown") + Environment.NewLine +
                         $"Device Manager code {p.Code.ToString(CultureInfo.InvariantCulture)}" + Environment.NewLine +
                         p.DeviceId,
                Link = text.PointToOptionalUpdates ? DriverUpdatesLink : null,
                LinkText = text.PointToOptionalUpdates ? "Look for a driver" : null,
            });

            // Code 22 is the turned-off-in-Device-Manager case this change reverses. It is offered
            // only for classes DeviceProblemCodes allows, and it is never suggested.
            if (p.Code == DeviceProblemCodes.TurnedOff && DeviceProblemCodes.CanOfferTurnOn(p.PnpClass))
            {
                changes.Add(new PlannedChange
                {
                    Kind = ChangeKind.ProcessCommand,
                    Group = DevicesGroup,
                    Subject = title,
                    Description = $"Turn {title} back on. It was turned off in Device Manager, usually on " +
                                  "purpose, so only do this if you want to use it. Can be undone.",
                    Target = "Win32_PnPEntity.Enable() for " + p.DeviceId,
                    IsReversible = true,
                    Risk = RiskLevel.Low,
                    Selected = false,
                    State = new TurnOnDeviceChange(p.DeviceId, p.Name),
                });
            }
        }

        // The scan is always offered when it is available. trouble only decides whether it is
        // suggested.
        if (facts.CanRescan)
        {
            // Offered last, and only suggested when a device reports a problem.
            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.ProcessCommand,
                Group = DevicesGroup,
                Description = "Look for hardware changes. Windows checks for new or changed devices, the " +
                              "same as \"Scan for hardware changes\" in Device Manager. Nothing is " +
                              "installed or removed.",
                Target = "pnputil /scan-devices",
                IsReversible = false,
                Suggested = trouble > 0,
                Risk = RiskLevel.Low,
                Selected = false,
                State = new RescanDevicesChange(),
            });
        }

        AddDisplays(facts, findings);
        AddPrinters(facts, findings, changes);
        AddDrives(facts, findings);
        AddBatteries(facts, findings);
    }

    private static void AddDisplays(DeviceFacts facts, List<Finding> findings)
    {
        if (facts.DisplaysUnavailableReason is not null)
        {
            findings.Add(new Finding
            {
                Key = "devices.displays",
                Group = DevicesGroup,
                Label = "Screens",
                Value = "Not available here",
                Severity = FindingSeverity.Info,
                // The reason in plain terms, such as a remote session or a computer with no screen.
                Detail = facts.DisplaysUnavailableReason,
            });
            return;
        }

        for (int i = 0; i < facts.Displays.Count; i++)
        {
            DisplayInfo display = facts.Displays[i];

            // Only when the screen runs below the highest refresh rate it offers at this resolution,
            // with a link to where the higher rate is chosen.
            bool slow = DeviceRules.RefreshWorthMentioning(display.CurrentHz, display.MaxHzAtResolution);

            string label = DeviceLabel(display.Name, $"Screen {i + 1}");
            findings.Add(new Finding
            {
                Key = $"devices.display.{i + 1}",
                Group = DevicesGroup,
                Label = label,
                Value = slow
                    ? $"{display.CurrentHz} Hz, can do {display.MaxHzAtResolution} Hz"
                    : display.MaxHzAtResolution is not null
                        ? $"{display.CurrentHz} Hz, its best at this resolution"
                        : $"{display.CurrentHz} Hz",
                Severity = slow ? FindingSeverity.Info : FindingSeverity.Good,
                Note = slow
                    ? "This screen can refresh faster at the same resolution, which makes moving things look " +
                      "smoother. Choose a higher refresh rate in Settings, System, Display, Advanced display."
                    : null,
                Detail = $"{display.Name}: {display.Width} x {display.Height} at {display.CurrentHz} Hz. Highest at " +
                         $"this resolution: {display.MaxHzAtResolution?.ToString(CultureInfo.InvariantCulture) ?? "unknown"} Hz (EnumDisplaySettingsEx).",
                Link = slow ? AdvancedDisplayPage : null,
                LinkText = slow ? "Open advanced display settings" : null,
            });
        }
    }

    private static void AddPrinters(DeviceFacts facts, List<Finding> findings, List<PlannedChange> changes)
    {
        for (int i = 0; i < facts.Printers.Count; i++)
        {
            PrinterInfo printer = facts.Printers[i];
            // Only printers set to work offline are reported. Keys keep the index from the full
            // list, so gaps in the numbering are expected.
            if (!printer.WorkOffline)
            {
                continue;
            }

            string title = DeviceLabel(printer.Name, "Printer");
            findings.Add(new Finding
            {
                Key = $"devices.printer.{i + 1}",
                Group = DevicesGroup,
                Label = title,
                Value = "Set to use offline",
                Severity = FindingSeverity.Warning,
                Note = "\"Use printer offline\" is ticked, so documents wait in the queue instead of printing.",
                Detail = "Win32_Printer.WorkOffline is true for " + printer.Name + ".",
            });
            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.ProcessCommand,
                Group = DevicesGroup,
                Subject = title,
                Description = "Bring " + printer.Name + " back online, so waiting documents can print. Can be undone.",
                Target = "Win32_Printer.WorkOffline = false",
                IsReversible = true,
                Suggested = true,
                Risk = RiskLevel.Low,
                Selected = false,
                State = new PrinterOnlineChange(printer.Name),
            });
        }
    }

    private static void AddDrives(DeviceFacts facts, List<Finding> findings)
    {
        for (int i = 0; i < facts.Drives.Count; i++)
        {
            DriveWear drive = facts.Drives[i];
            FindingSeverity severity = DeviceRules.DriveSeverity(drive.WearPercent, drive.ReadErrorsUncorrected,
                drive.WriteErrorsUncorrected);
            // Missing error counts add nothing, so a drive that reports neither shows no error
            // text.
            long errors = (drive.ReadErrorsUncorrected ?? 0) + (drive.WriteErrorsUncorrected ?? 0);

            var valueParts = new List<string>();
            if (drive.WearPercent is int worn)
            {
                valueParts.Add($"{worn}% worn");
            }
            // A temperature of zero or below, or 120 or higher, is treated as not reported and
            // left out of the value. It still appears in the detail.
            if (drive.TemperatureC is int temp && temp > 0 && temp < 120)
            {
                valueParts.Add($"{drive.TemperatureC} C");
            }
            if (errors > 0)
            {
                valueParts.Add(Words.Count(errors, "error it could not fix", "errors it could not fix"));
            }

            string? note = null;
            if (severity >= FindingSeverity.Fault)
            {
                note = errors > 0
                    ? "Back up your files now. This drive reports errors it could not fix, which can come " +
                      "before a failure."
                    : "Back up your files now. This drive is near the end of its rated life.";
            }
            else if (drive.WearPercent is null)
            {
                note = "This drive does not report how worn it is, so Alberio cannot say.";
            }

            findings.Add(new Finding
            {
                Key = $"devices.drive.{i + 1}",
                Group = DevicesGroup,
                Label = DeviceLabel(drive.Name, $"Drive {i + 1}"),
                Value = valueParts.Count == 0 ? "Wear not reported" : string.Join(", ", valueParts),
                Severity = severity,
                Note = note,
                Detail = "MSFT_StorageReliabilityCounter: wear " +
                         (drive.WearPercent?.ToString(CultureInfo.InvariantCulture) ?? "not reported") +
                         ", temperature " +
                         (drive.TemperatureC?.ToString(CultureInfo.InvariantCulture) ?? "not reported") +
                         ", uncorrected read errors " +
                         (drive.ReadErrorsUncorrected?.ToString(CultureInfo.InvariantCulture) ?? "not reported") +
                         ", uncorrected write errors " +
                         (drive.WriteErrorsUncorrected?.ToString(CultureInfo.InvariantCulture) ?? "not reported") +
                         ".",
            });
        }
    }

    private static void AddBatteries(DeviceFacts facts, List<Finding> findings)
    {
        // The battery flag guards the loop, so batteries listed on a computer without one are
        // never shown.
        if (!facts.HasBattery)
        {
            return;
        }

        for (int i = 0; i < facts.Batteries.Count; i++)
        {
            BatteryWear battery = facts.Batteries[i];
            int? health = DeviceRules.BatteryHealthPercent(battery.DesignCapacity, battery.FullChargeCapacity);
            // Batteries whose health cannot be worked out from the two capacities are skipped
            // without a finding.
            if (health is null)
            {
                continue;
            }

            findings.Add(new Finding
            {
                Key = $"devices.battery.{i + 1}",
                Group = DevicesGroup,
                Label = facts.Batteries.Count == 1 ? "Battery" : $"Battery {i + 1}",
                Value = $"Holds {health}% of its original charge",
                Severity = health < 60 ? FindingSeverity.Warning : FindingSeverity.Good,
                Note = health < 60
                    ? "The battery has worn down a lot. A replacement from the computer's maker brings back " +
                      "the running time."
                    : null,
                Detail = $"Design capacity {battery.DesignCapacity} mWh, full charge {battery.FullChargeCapacity} mWh" +
                         (battery.CycleCount is > 0 ? $", {battery.CycleCount} charge cycles" : "") +
                         " (root\\wmi BatteryStaticData, BatteryFullChargedCapacity, BatteryCycleCount).",
            });
        }
    }
}
