using System.Collections.Generic;
using System.Globalization;

namespace LanviVan.Core.SlowPc;

/// <summary>
/// The wording the Why Is My PC Slow tool speaks in: the names it calls out, the notes under each,
/// and the status lines while the test runs.
///
/// <para>
/// It holds no UI type, and every name here is plain ordinary speech a reader can say back.
/// </para>
/// </summary>
public static class SlowPcWording
{
    /// <summary>The name the hub and the Settings list both show for this tool.</summary>
    public const string ToolName = "Why Is My PC Slow";

    /// <summary>What the hub and the Settings list say the tool does, before anyone opens it.</summary>
    public const string ToolDescription =
        "Watches your PC for a minute while you do whatever feels slow, then tells you what "
        + "held it up and which free tool or simple step helps. It only looks and changes nothing.";

    /// <summary>The group of lines that say what stood out during the test.</summary>
    public const string CausesGroup = "What stood out";

    /// <summary>The group of lines that say what else was going on at the same time.</summary>
    public const string ActivityGroup = "What else was going on";

    /// <summary>The group of lines that show the numbers measured during the test.</summary>
    public const string MeasuredGroup = "What was measured";

    /// <summary>
    /// The group of lines that say things about the PC that the test had nothing to say
    /// about at all: the kind of drive it runs from, how full that drive is, and whether
    /// Windows is waiting on a restart.
    /// </summary>
    public const string FactsGroup = "About this PC";

    /// <summary>The status line shown while the tool gets ready to watch.</summary>
    public const string StartingMessage = "Getting ready to watch your PC";

    /// <summary>The status line shown while the tool is watching.</summary>
    public const string WatchingMessage = "Watching your PC. Keep doing what feels slow";

    /// <summary>The status line shown once the test has finished.</summary>
    public const string DoneMessage = "Done";

    /// <summary>
    /// The one-line verdict when no part was busy enough to name.
    /// </summary>
    public const string NothingStoodOut = "Nothing stood out during the test.";

    /// <summary>
    /// The one-line verdict when the PC shared <i>none</i> of its numbers, so nothing
    /// could be measured at all.
    ///
    /// <para>
    /// This has to read differently from <see cref="NothingStoodOut"/>, which says the PC
    /// was measured and kept up. A PC that shared nothing was never measured, and telling
    /// a person it "kept up" would say the opposite of what happened.
    /// </para>
    /// </summary>
    public const string NothingMeasured =
        "Windows did not share its performance numbers on this PC, so nothing could be measured.";

    /// <summary>
    /// The verdict line's label when the test stopped before it finished: why this test's
    /// answer reads differently from one that ran its full length.
    /// </summary>
    public const string StoppedLabel = "Test stopped early";

    /// <summary>
    /// The why-one-line under <see cref="StoppedLabel"/>, for a test that ran long enough
    /// to name something anyway: what follows was measured, it just covers less time than
    /// the normal answer.
    /// </summary>
    public const string StoppedNote = "What follows covers only the part that ran.";

    /// <summary>
    /// The why-one-line under <see cref="StoppedLabel"/> for the test too short to mean
    /// anything: say what happened, that it is not the whole picture, and to try again.
    /// </summary>
    public const string StoppedTooSoonNote =
        "That was too short to say what held your PC up. Run it again and let it finish.";

    /// <summary>
    /// The verdict line's label when nothing the test measured was busy enough to name.
    /// </summary>
    public const string NothingStoodOutLabel = "Nothing stood out";

    /// <summary>
    /// The verdict line's value when no part was busy enough to name.
    /// </summary>
    public const string NothingStoodOutValue = "Your PC kept up during the test";

    /// <summary>Points somewhere useful on when nothing in the test stood out.</summary>
    public const string NothingStoodOutNote =
        "If it still feels slow, run the test again while you do the slow thing, or try "
        + "Startup Programs to turn off programs you do not need at startup.";

    /// <summary>
    /// What to do about memory running short: close what is not in use, see what uses the
    /// memory and whether adding more would help, and stop programs that start with Windows.
    /// </summary>
    public const string MemoryNote =
        "Windows had to keep moving things between memory and the drive. Closing programs "
        + "and browser tabs you are not using frees memory now. Memory and Devices shows "
        + "what uses it and whether adding more memory would help, and Startup Programs "
        + "can stop programs that sit in memory from the moment Windows starts.";

    /// <summary>
    /// The note on the speed limit line: why Windows held the processor below its top speed
    /// and what the user can do about it.
    ///
    /// <para>
    /// The advice is worded so it is right whether the PC is running on battery or plugged in:
    /// it names the power settings and vents in the order a user can act, so no part of it is
    /// wrong just because the PC happened to be plugged in when the test ran.
    /// </para>
    /// </summary>
    public const string SpeedLimitNote =
        "Windows runs the processor below its top speed on battery, in a power saving "
        + "mode, or when the PC is warm. Plug in the charger, choose Balanced or Best "
        + "performance under Power mode in Settings, System, Power, and keep the air "
        + "vents clear of dust and soft surfaces.";

    /// <summary>
    /// The measured parts, named the way a person would tell a friend, not the way the
    /// reading happens to be labelled in the code.
    /// </summary>
    public const string ProcessorPart = "Processor";

    /// <summary>What the drive Windows runs from is called in words.</summary>
    public const string DiskPart = "Drive Windows runs from";

    /// <summary>
    /// The memory part's name in the measured list.
    /// </summary>
    public const string MemoryPart = "Memory";
    /// <summary>
    /// The name for the line about Windows holding the processor below its top speed.
    /// </summary>
    public const string SpeedPart = "Processor speed limit";

    /// <summary>
    /// Each part's verdict about the whole test.
    /// </summary>
    public const string PartBusy = "Busy most of the test";

    /// <summary>
    /// The memory verdict. It says "ran short" rather than "busy" because memory fills up rather
    /// than works.
    /// </summary>
    public const string PartShort = "Ran short most of the test";

    /// <summary>
    /// A verdict for a part that was measured and was not near its limit.
    /// </summary>
    public const string PartRoom = "Had room to spare";
    /// <summary>
    /// A verdict for a part that was measured and did not stand out.
    /// </summary>
    public const string PartKeptUp = "Kept up";

    /// <summary>
    /// The verdicts for the processor speed limit.
    /// </summary>
    public const string PartHeldBack = "Held back for part of the test";

    /// <summary>
    /// The speed limit verdict when the processor stayed at its top speed.
    /// </summary>
    public const string PartNotHeldBack = "Not held back";

    /// <summary>
    /// The answer when Windows did not share a part's number at all, worded as a fact
    /// rather than shown as a quiet zero.
    /// </summary>
    public const string NotMeasured = "Not measured";

    /// <summary>
    /// Goes under NotMeasured, so the reader knows a missing part was left out and does not read it
    /// as a zero.
    /// </summary>
    public const string NotMeasuredNote =
        "Windows did not give this number on this PC, so this part was left out.";

    /// <summary>
    /// The two lines the <see cref="SlowPcWording.FactsGroup"/> shows about Windows's own drive,
    /// independent of how busy any part was.
    /// </summary>
    public const string DriveTypeLabel = "Windows runs from";

    /// <summary>What the drive is called in words.</summary>
    public const string HardDisk = "A hard disk";

    /// <summary>
    /// Shown beside DriveTypeLabel when the drive is not a hard disk.
    /// </summary>
    public const string Ssd = "An SSD";

    /// <summary>
    /// The note under a hard disk.
    /// </summary>
    public const string HardDiskNote =
        "Hard disks are much slower than SSDs at opening programs and files.";

    /// <summary>
    /// The study's own name and its headline finding, the source for the hard-disk note.
    /// </summary>
    public const string SsdStudyDetail =
        "Source: Principled Technologies study commissioned by Microsoft, SSD vs HDD "
        + "laptops: apps launched 3.3 to 4.7 times faster on the SSD laptops.";

    /// <summary>
    /// The label for the memory line in the FactsGroup.
    /// </summary>
    public const string MemoryLabel = "Memory";
    /// <summary>
    /// This line appears only when Windows is waiting for a restart, so it has a single value.
    /// </summary>
    public const string RestartLabel = "Restart";
    /// <summary>
    /// The value on the restart line.
    /// </summary>
    public const string RestartValue = "Waiting for one";

    /// <summary>
    /// Goes under the restart line and asks for the restart without pressing for it now.
    /// </summary>
    public const string RestartNote =
        "Windows is waiting for a restart to finish updating. Restarting when you can "
        + "lets it settle.";

    /// <summary>
    /// The <see cref="SlowPcWording.FactsGroup"/> line for how full Windows's own drive is.
    /// </summary>
    public const string FreeSpaceGettingFull = "Getting full";

    /// <summary>
    /// The tool's one-line answer for a full Windows drive, pointing somewhere that
    /// actually frees space rather than telling the reader what to do in the abstract.
    /// </summary>
    public const string FreeSpaceNote =
        "Windows works best with room to spare on its own drive. What's Taking Up Space "
        + "shows what fills it, and Windows Caches clears space Windows can rebuild.";

    /// <summary>
    /// The one-line verdict, naming the causes: nothing when none were busy enough, one
    /// name on its own when only one was, two when two were, and the first three with an
    /// "and" when there were more. The order is the ranking's, so the first name is the
    /// strongest.
    /// </summary>
    public static string StoodOut(IReadOnlyList<string> names)
    {
        // Names past the third are dropped, so four causes still read as three, e.g. "What held
        // your PC up most: memory, then the drive and the processor." Callers pass the names in
        // ranked order, because only position says which is strongest.
        return names.Count switch
        {
            0 => NothingStoodOut,
            1 => "What held your PC up most: " + names[0] + ".",
            2 => "What held your PC up most: " + names[0] + ", then " + names[1] + ".",
            _ => "What held your PC up most: " + names[0] + ", then "
                 + names[1] + " and " + names[2] + ".",
        };
    }

    /// <summary>
    /// The verdict-line value when the test stopped early: how long it actually ran.
    /// </summary>
    public static string StoppedEarly(int seconds)
    {
        // Seconds() keeps the unit singular for one, so 1 reads "Stopped early after 1 second."
        // and 12 reads "Stopped early after 12 seconds."
        return "Stopped early after " + Seconds(seconds) + ".";
    }

    /// <summary>
    /// The verdict-line value when the test stopped too soon to tell anything.
    /// </summary>
    public static string StoppedTooSoon(int seconds)
    {
        // This value and StoppedTooSoonNote both ask for another run, so a line that shows both
        // repeats the request.
        return "Stopped after " + Seconds(seconds) + ", which is too soon to tell. "
               + "Run it again and let it finish.";
    }

    /// <summary>Each part's name, all lower case, for a list that reads as one sentence.</summary>
    public static string ShortName(SlowCauseKind kind) => kind switch
    {
        SlowCauseKind.Memory => "memory",
        SlowCauseKind.Disk => "the drive",
        SlowCauseKind.Processor => "the processor",
        _ => "the processor speed limit",
    };

    /// <summary>The ran-X-of-the-requested-length value a stopped-early verdict line reads
    /// back, when some part was still busy enough to be due a line of measured detail.</summary>
    public static string StoppedValue(int seconds, int requested)
    {
        // Both numbers go through Seconds(), so 25 and 60 read "Ran for 25 seconds of 60 seconds".
        return "Ran for " + Seconds(seconds) + " of " + Seconds(requested);
    }

    /// <summary>The fact each cause line leads with.</summary>
    public static string CauseLabel(SlowCauseKind kind) => kind switch
    {
        SlowCauseKind.Memory => "Memory ran short",
        SlowCauseKind.Disk => "The drive was busy",
        SlowCauseKind.Processor => "The processor was busy",
        _ => "Windows held the processor back",
    };

    /// <summary>The value half of the same cause line: for how much of the test it held.</summary>
    public static string CauseValue(SlowCauseKind kind, int seconds, int of) => kind switch
    {
        SlowCauseKind.Memory => $"Nearly full for {seconds} of {Seconds(of)}",
        SlowCauseKind.SpeedLimit => $"Below its top speed for {seconds} of {Seconds(of)}",
        _ => $"Busy for {seconds} of {Seconds(of)}",
    };

    /// <summary>
    /// The drive line's note: the claim about a hard disk when Windows runs from one, then the
    /// temporary job's text when there is one, or else which program used the drive most when
    /// that can be named, the Startup Programs suggestion, and a pointer when the drive is
    /// getting full.
    /// </summary>
    public static string DiskNote(bool hardDisk, int busySeconds, int ofSeconds,
        string? topProgram, string? topIsTemporary, bool spaceLow)
    {
        // The pieces are added in a fixed order: the hard-disk claim, then the named program or
        // job, then the suggestion, then the space pointer. Each piece except the last ends in a
        // space so the next one follows a full sentence.
        var note = string.Empty;
        // The busy count only appears inside the hard-disk sentence, so on an SSD the note never
        // repeats the numbers already shown in CauseValue.
        if (hardDisk)
        {
            // With 20 and 60 this reads "The drive was busy for 20 of 60 seconds of the test, and
            // Windows runs from a hard disk."
            note += $"The drive was busy for {busySeconds} of {Seconds(ofSeconds)} of the "
                    + "test, and Windows runs from a hard disk. ";
            // This repeats the idea in HardDiskNote in a shorter form. If one of them changes, the
            // other has to change with it so the two stay in step.
            note += "Hard disks are much slower than SSDs at this kind of work. ";
        }

        // A temporary job's text wins over a program name, so the same drive line never names
        // both.
        if (topIsTemporary != null)
            note += topIsTemporary + " ";
        else if (topProgram != null)
            note += topProgram + " used the drive the most. ";

        // The Startup Programs suggestion is always added, even when neither a program nor a job
        // was named. An empty note is never returned.
        note += "Startup Programs can turn off programs that start with Windows and keep "
                + "the drive busy.";
        // This sentence starts with a space because the text before it ends in a full stop with no
        // trailing space. Its wording matches FreeSpaceNote.
        if (spaceLow)
            note += " The drive is also getting full: What's Taking Up Space shows what fills it, and Windows Caches clears space Windows can rebuild.";
        // Example for an SSD, no named program and plenty of space: only the Startup Programs
        // sentence comes back.
        return note;
    }

    /// <summary>
    /// The processor line's note: a temporary background job's text when there is one;
    /// otherwise which program used the processor most, or, when no program can be named,
    /// the general suggestion alone.
    /// </summary>
    public static string ProcessorNote(string? topProgram, string? topIsTemporary)
    {
        // The job text is returned bare, without the closing or Startup advice, because those
        // steps do not stop an update, indexing, a scan or a sync.
        if (topIsTemporary != null)
            return topIsTemporary;
        // A named program gets its own sentence joined to the name, so topProgram should be a name
        // that can start a sentence.
        return topProgram == null
            ? "Many programs shared the work. Closing ones you are not using helps, and "
              + "Startup Programs can turn off programs that start with Windows."
            : topProgram + " used the most. Close it if you are not using it, or turn it "
              + "off in Startup Programs if it starts with Windows.";
    }

    /// <summary>
    /// The fact that names a temporary background job when that name is one this tool knows: OS
    /// update work, Windows Search index building, Microsoft Defender's scan work, or OneDrive's
    /// sync work -- otherwise the <paramref name="name"/> itself, unchanged.
    /// </summary>
    public static string TemporaryLabel(string name)
    {
        // An unknown name comes back unchanged, so the label shows whatever program name the
        // caller found.
        return TemporaryKind(name) switch
        {
            Activity.Updates => "Windows was installing updates",
            Activity.Search => "Windows was indexing files for search",
            Activity.Defender => "Microsoft Defender was checking files",
            Activity.OneDrive => "OneDrive was syncing",
            _ => name,
        };
    }

    /// <summary>
    /// The why-one-line under a <see cref="TemporaryLabel"/>-style face, or <c>null</c> when
    /// <paramref name="name"/> is not one of the temporary jobs this names.
    /// </summary>
    public static string? TemporaryNote(string name)
    {
        // The matching cases here and in TemporaryLabel must stay in step. A job that has a label
        // but no note would give the caller null for a line it already named.
        return TemporaryKind(name) switch
        {
            Activity.Updates => "Windows was installing updates. This settles once they "
                               + "finish. Restart when Windows asks so they can complete, "
                               + "and if updates keep coming back, Update Doctor can look "
                               + "into it.",
            Activity.Search => "Windows was indexing your files for search. This settles on "
                              + "its own after a while, often after new files arrive or "
                              + "after an update.",
            Activity.Defender => "Microsoft Defender was checking files. This ends on its "
                                + "own when the check is done.",
            Activity.OneDrive => "OneDrive was syncing files. It calms down once your files "
                                + "are up to date.",
            _ => null,
        };
    }

    /// <summary>
    /// Which kind of background job <paramref name="name"/> is, case-insensitively, or
    /// <see cref="Activity.None"/> when it is not one this tool names.
    /// </summary>
    static Activity TemporaryKind(string name)
    {
        // Lowering with the invariant culture makes "MsMpEng.exe" and "msmpeng.exe" match the same
        // way under any system culture. Names must include ".exe" to match.
        return name.ToLowerInvariant() switch
        {
            "tiworker.exe" or "trustedinstaller.exe" or "mousocoreworker.exe"
                or "wuauclt.exe" or "usoclient.exe" => Activity.Updates,
            "searchfilterhost.exe" or "searchindexer.exe" or "searchprotocolhost.exe" => Activity.Search,
            "msmpeng.exe" or "mpdefendercoreservice.exe" or "nissrv.exe" => Activity.Defender,
            "onedrive.exe" or "filecoauth.exe" => Activity.OneDrive,
            _ => Activity.None,
        };
    }

    /// <summary>The fullness line's label, e.g. "Free space on C:".</summary>
    public static string FreeSpaceLabel(string drive) => "Free space on " + drive;

    /// <summary>The fullness line's value, e.g. "41 GB free, getting full".</summary>
    public static string FreeSpaceValue(string free) => free + " free, getting full";

    /// <summary>A whole number of seconds, singular when it is exactly one.</summary>
    static string Seconds(int seconds) => seconds == 1
        ? "1 second"
        : seconds.ToString(CultureInfo.InvariantCulture) + " seconds";

    /// <summary>
    /// Which kind of background job a <see cref="SlowPcWording.TemporaryKind"/> name is.
    /// </summary>
    enum Activity
    {
        /// <summary>
        /// None is the default value, and it is what an unlisted name maps to.
        /// </summary>
        None,
        Updates,
        Search,
        Defender,
        OneDrive,
    }
}
