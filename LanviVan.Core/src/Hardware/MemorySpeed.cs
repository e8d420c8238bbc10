using System.Globalization;
using System.Text.RegularExpressions;

namespace LanviVan.Core.Hardware;

/// <summary>
/// Memory the way a technician reasons about it: the speed you actually bought,
/// the speed it is running, which is which, and how the modules are wired.
/// All of this is pure so it can be tested against real machines and real
/// sticks, which is the part that goes wrong when it is guessed.
/// </summary>
public static class MemorySpeed
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// In MT/s, applied on both sides of a comparison so reporting jitter such as 5998 against 6000
    /// does not change a verdict.
    /// </summary>
    private const int Tolerance = 100;

    public static MemoryGeneration Generation(int? smbiosMemoryType) =>
        smbiosMemoryType switch
        {
            24 => MemoryGeneration.Ddr3,
            26 => MemoryGeneration.Ddr4,
            34 => MemoryGeneration.Ddr5,
            29 => MemoryGeneration.Lpddr3,
            30 => MemoryGeneration.Lpddr4,
            35 => MemoryGeneration.Lpddr5,
            _ => MemoryGeneration.Unknown
        };

    public static string? GenerationName(MemoryGeneration generation) => generation switch
    {
        MemoryGeneration.Ddr3 => "DDR3",
        MemoryGeneration.Ddr4 => "DDR4",
        MemoryGeneration.Ddr5 => "DDR5",
        MemoryGeneration.Lpddr3 => "LPDDR3",
        MemoryGeneration.Lpddr4 => "LPDDR4",
        MemoryGeneration.Lpddr5 => "LPDDR5",
        _ => null
    };

    /// <summary>
    /// The lowest standard speed of each generation, in MT/s. A rated speed below
    /// this is taken to be a clock rather than a transfer rate.
    /// </summary>
    internal static int? LowestStandardMts(MemoryGeneration generation) => generation switch
    {
        MemoryGeneration.Ddr3 => 1066,
        MemoryGeneration.Ddr4 => 2133,
        MemoryGeneration.Ddr5 => 4800,
        MemoryGeneration.Lpddr3 => 1333,
        MemoryGeneration.Lpddr4 => 2400,
        MemoryGeneration.Lpddr5 => 4800,
        _ => null
    };

    /// <summary>
    /// The slowest a part of each generation still runs at, in MT/s. A configured
    /// speed below this is taken to be a clock rather than a transfer rate.
    /// </summary>
    internal static int? LowestRunningMts(MemoryGeneration generation) => generation switch
    {
        MemoryGeneration.Ddr3 => 800,
        MemoryGeneration.Ddr4 => 1600,
        MemoryGeneration.Ddr5 => 3000,
        MemoryGeneration.Lpddr3 => 1066,
        MemoryGeneration.Lpddr4 => 1600,
        MemoryGeneration.Lpddr5 => 3200,
        _ => null
    };

    /// <summary>Drop the figures that are obviously wrong before anything reads them.</summary>
    private static int? Sane(int? value) =>
        value is > 0 and < 20_000 ? value : null;

    /// <summary>
    /// One module's true speed from everything WMI reports about it.
    /// <para>
    /// SMBIOS Speed is the module's rated speed; ConfiguredClockSpeed is what it
    /// is actually running at. XMP/DOCP leaves Speed at the spec default and raises
    /// only the configured clock, so the real speed has to be read from there.
    /// </para>
    /// <para>
    /// Either field may arrive as a clock instead of a transfer rate, so the
    /// generation decides what a figure means. A figure below what the generation
    /// ever runs at is doubled, and the result is marked so, rather than stated
    /// as fact.
    /// </para>
    /// </summary>
    public static MemoryClock Normalise(
        int? speed,
        int? configuredClockSpeed,
        int? smbiosMemoryType)
    {
        // Zero, negative and 20000-or-above readings become null here, so every later step treats
        // them as not reported.
        var mts = Sane(speed);
        var configuredMts = Sane(configuredClockSpeed);
        var generation = Generation(smbiosMemoryType);

        // Without a generation there is no floor to compare against, so neither figure is ever
        // doubled.
        if (generation == MemoryGeneration.Unknown)
        {
            return new(ActualMts: configuredMts, MaxMts: mts, FirmwareReportedMhz: false);
        }

        // Speed below the lowest standard speed is a clock, so both figures are
        // doubled back into transfer rates.
        var lowestStandard = LowestStandardMts(generation);
        // DDR4 Speed 1600 sits below 2133, so it is read as a clock: the standard becomes 3200 and
        // a configured 1333 becomes 2666. A null configured figure stays null rather than being
        // guessed.
        if (mts is int speedMts && lowestStandard is int lowest && speedMts < lowest)
        {
            return new(
                ActualMts: configuredMts switch { int c => c * 2, _ => (int?)null },
                MaxMts: mts switch { int m => m * 2, _ => null },
                FirmwareReportedMhz: true);
        }

        // A configured clock below what the generation ever runs at is a clock,
        // and LowestRunningMts is what says a transfer rate has gone missing.
        if (configuredMts is int configured &&
            LowestRunningMts(generation) is int lowestRunning &&
            configured < lowestRunning)
        {
            var doubled = configured * 2;
            // Ten percent headroom over the rated speed. For DDR5 rated 4800, a configured 2400
            // doubles to 4800, within 5280, so it is taken as a clock. A configured 2900 doubles
            // to 5800, past 5280, so it is returned unchanged at 2900 with no doubling assumed.
            var rated = mts switch { int m => m + m / 10, _ => (int?)null };
            // With no rated speed there is nothing to check the doubled figure against, so a low
            // clock is always doubled.
            if (rated is null || doubled <= rated)
            {
                return new(ActualMts: configured * 2, MaxMts: mts, FirmwareReportedMhz: true);
            }
        }

        // An overclock genuinely runs past the rated speed, so a configured clock
        // above Speed needs nothing done to it. Only a doubled clock within 10% of
        // the rated speed is taken as a transfer rate that arrived as a clock.
        return new(ActualMts: configuredMts, MaxMts: mts, FirmwareReportedMhz: false);
    }

    /// <summary>
    /// Read a memory module's marked speed from its part number.
    /// <para>
    /// It is how a Corsair CMK32GX5M2B6000C36 is known to be DDR5-6000.
    /// </para>
    /// <para>
    /// Four vendor schemes are recognised. Kingston gives the speed as two digits
    /// in hundreds: KVR48U40BBE8-16 is DDR5-4800 and KF556C36BBEAK4-64 is
    /// DDR5-5600. A part number that decodes to a speed no real module runs is
    /// rejected outright, so a scheme that is wrong fails quietly instead of
    /// reporting a wrong speed.
    /// </para>
    /// </summary>
    public static RatedMemory? DecodePartNumber(string? partNumber)
    {
        if (string.IsNullOrWhiteSpace(partNumber))
        {
            return null;
        }

        var part = partNumber.Trim();
        foreach (var decoder in Decoders)
        {
            var match = decoder.Pattern.Match(part);
            if (match.Success)
            {
                var read = decoder.Read(match);
                // A match that decodes to an implausible speed does not end the search. The next
                // scheme still gets a try, and the first plausible reading wins, so the order of
                // Decoders matters.
                if (read is not null && Plausible(read))
                {
                    return read;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// NumberStyles.None rejects signs and spaces, so only plain digits parse.
    /// </summary>
    private static int? Int(Match match, string group) =>
        match.Groups[group].Success &&
        int.TryParse(match.Groups[group].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>The generation digit most vendors encode, missing from Crucial.</summary>
    private static MemoryGeneration Gen(Match match) => match.Groups["gen"].Value switch
    {
        "3" => MemoryGeneration.Ddr3,
        "4" => MemoryGeneration.Ddr4,
        "5" => MemoryGeneration.Ddr5,
        _ => MemoryGeneration.Unknown
    };

    private static RatedMemory? Rated(string brand, MemoryGeneration generation, int? mts, int? cl) =>
        mts is int speed ? new(brand, speed, cl, generation) : null;

    /// <summary>Two digits below 100 are 100MT/s units: 64 is 6400, 48 is 4800.</summary>
    internal static int? TwoDigitSpeed(int? code) =>
        code switch
        {
            21 => 2133,
            26 => 2666,
            29 => 2933,
            37 => 3733,
            _ => code * 100
        };

    /// <summary>
    /// Crucial shortens 2133 to 213, 2666 to 266 and 2933 to 293; other speeds
    /// are two digits in hundreds.
    /// </summary>
    private static int? CrucialSpeed(string? code) =>
        code switch
        {
            "213" => 2133,
            "266" => 2666,
            "293" => 2933,
            _ when int.TryParse(code, NumberStyles.None, CultureInfo.InvariantCulture, out var two) =>
                TwoDigitSpeed(two),
            _ => null
        };

    /// <summary>
    /// Tried in order. The prefixes barely overlap, but a new scheme whose pattern also matches an
    /// existing one will only be reached if the earlier one's result fails Plausible.
    /// </summary>
    private static readonly Decoder[] Decoders =
    {
        // Corsair: the speed is four figures and the CAS is two after the C.
        new(
            new("^CM[A-Z]{1,4}\\d{1,3}GX(?<gen>[345])M\\d[A-Z]?(?<speed>\\d{4})C(?<cl>\\d{2})", Options),
            m => Rated("Corsair", Gen(m), Int(m, "speed"), Int(m, "cl"))),

        // Kingston: the second two figures are the speed in units of 100, not CAS.
        new(
            new("^KF(?<gen>[45])(?<speed>\\d{2})C(?<cl>\\d{2})", Options),
            m => Rated("Kingston", Gen(m), TwoDigitSpeed(Int(m, "speed")), Int(m, "cl"))),

        // HyperX retained its own prefix under Kingston ownership.
        new(
            new("^HX(?<gen>[345])(?<speed>\\d{2})C(?<cl>\\d{2})", Options),
            m => Rated("Kingston", Gen(m), TwoDigitSpeed(Int(m, "speed")), Int(m, "cl"))),

        // Kingston's older scheme: KVR48U40BBE8-16 is two speed digits, a letter,
        // then the CAS. DDR5 starts at 4800, so anything slower is DDR4.
        new(
            new("^KVR(?<speed>\\d{2})[A-Z](?<cl>\\d{2})", Options),
            m =>
            {
                // A null speed fails the 4800 comparison and falls to DDR4, but Rated then returns
                // null, so no module is reported.
                var speed = TwoDigitSpeed(Int(m, "speed"));
                return Rated("Kingston", speed >= 4800 ? MemoryGeneration.Ddr5 : MemoryGeneration.Ddr4, speed, Int(m, "cl"));
            }),

        // G.Skill leads with the generation and keeps the speed as four figures.
        new(
            new("^F(?<gen>[345])-(?<speed>\\d{4})[A-Z](?<cl>\\d{2})", Options),
            m => Rated("G.Skill", Gen(m), Int(m, "speed"), Int(m, "cl"))),

        // Crucial Pro DDR5: CT16G64C52U4M1.M16FR, speed as two digits then the CAS.
        new(
            new("^CT\\d+G(?<speed>\\d{2})C(?<cl>\\d{2})", Options),
            m => Rated("Crucial", MemoryGeneration.Ddr5, TwoDigitSpeed(Int(m, "speed")), Int(m, "cl"))),

        // Crucial DDR4: CT16G4DFRA32A.C19FD and CT16G4SFD824A.M16FE. The speed is
        // shortened to two or three figures, so CrucialSpeed reads it.
        new(
            new("^CT\\d+G4[A-Z]+\\d?(?<speed>213|266|293|21|24|26|29|32)(?:[A-Z]|$)", Options),
            m => Rated("Crucial", MemoryGeneration.Ddr4, CrucialSpeed(m.Groups["speed"].Value), null)),

        // Crucial Ballistix DDR4: BL2K16G36C16U4RL. The optional group is the
        // kit count, so the same part is found whether or not it carries one.
        new(
            new("^BL(\\d+K)?\\d+G(?<speed>\\d{2})C(?<cl>\\d{2})U4", Options),
            m => Rated("Crucial", MemoryGeneration.Ddr4, TwoDigitSpeed(Int(m, "speed")), Int(m, "cl"))),
    };

    /// <summary>
    /// A decoded speed has to fall inside what each generation has ever been sold
    /// at. This is the check that stops a wrong scheme reporting a wrong figure.
    /// </summary>
    private static bool Plausible(RatedMemory rated) => rated.Generation switch
    {
        MemoryGeneration.Ddr3 => rated.Mts is >= 800 and <= 3000,
        MemoryGeneration.Ddr4 => rated.Mts is >= 1600 and <= 5600,
        MemoryGeneration.Ddr5 => rated.Mts is >= 4000 and <= 10000,
        _ => false
    };

    /// <summary>
    /// Fold the modules into kits. Two modules are one kit only when they
    /// report the same part number and the same capacity, so a 32GB kit and a pair
    /// of mismatched 16s stay apart.
    /// </summary>
    public static IReadOnlyList<DimmGroup> Group(IEnumerable<DimmInfo> dimms)
    {
        var groups = new List<DimmGroup>();
        foreach (var dimm in dimms)
        {
            // Blank part numbers are folded to null so modules reporting none still group together
            // by capacity. string.Equals treats two nulls as equal.
            var part = string.IsNullOrWhiteSpace(dimm.PartNumber) ? null : dimm.PartNumber.Trim();
            var at = groups.FindIndex(g =>
                string.Equals(g.PartNumber, part, StringComparison.OrdinalIgnoreCase) &&
                g.CapacityBytes == dimm.CapacityBytes);

            if (at >= 0)
            {
                // Groups are records, so the count is raised by replacing the entry. The list
                // keeps the order in which each kit was first seen.
                groups[at] = groups[at] with { Count = groups[at].Count + 1 };
            }
            else
            {
                // The part number is decoded once per kit, from the first module of that kit.
                groups.Add(new(part, dimm.CapacityBytes, 1, DecodePartNumber(part)));
            }
        }

        return groups;
    }

    /// <summary>
    /// SPD bank labels are one of the things vendors fill in wrong, so this reads
    /// the locator too and lets either name the channel.
    /// </summary>
    private static readonly Regex[] ChannelPatterns =
    {
        // CHANNEL A / Channel-A.
        new(@"CHANNEL\s*-?\s*(?<ch>[A-H])(?![A-Z])", Options),

        // DIMM_B00, DIMMA1: the letter encodes the channel.
        new(@"DIMM[_\s]?(?<ch>[A-H])\d", Options),

        // A0_DIMM0, B1_DIMM1: a bare channel letter at the start of the locator.
        new(@"^(?<ch>[A-H])\d_", Options),
    };

    /// <summary>The channel a bank label or device locator names, uppercased.</summary>
    public static string? ChannelHint(string? bankLabel, string? deviceLocator)
    {
        // The bank label is tried before the locator, and the first pattern that matches wins. If
        // the label names a channel, the locator is never read.
        foreach (var text in new[] { bankLabel, deviceLocator })
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            foreach (var pattern in ChannelPatterns)
            {
                var match = pattern.Match(text);
                if (match.Success)
                {
                    // Patterns ignore case, so "dimm_b0" gives "B" and compares equal to a hint
                    // from another module.
                    return match.Groups["ch"].Value.ToUpperInvariant();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Whether populated slots could be running dual channel, and the conclusion
    /// rather than the reasoning it rests on underneath.
    /// </summary>
    public static ChannelVerdict JudgeChannels(IReadOnlyList<DimmInfo> dimms, int? slots)
    {
        if (dimms.Count == 0)
        {
            return ChannelVerdict.Unknown;
        }

        if (dimms.Count == 1)
        {
            // A null or zero slot count gives no basis for a verdict on a single module.
            return slots switch
            {
                1 => ChannelVerdict.OnlyOneSlot,
                >= 2 => ChannelVerdict.LikelySingleOneStick,
                _ => ChannelVerdict.Unknown
            };
        }

        // One hint that does not parse takes the answer with it. A brand that
        // reports DIMM_A1 on one stick and bank0 on the other is saying nothing
        // about the pair, so the answer is unknown.
        var hints = dimms.Select(d => ChannelHint(d.BankLabel, d.DeviceLocator)).ToList();
        // A single unreadable hint means that mixed or missing labels never produce a verdict.
        if (hints.Any(h => h is null))
        {
            return ChannelVerdict.Unknown;
        }

        // Every module naming the same letter means one channel. Any two different letters are
        // enough to call it dual, even with more than two modules.
        return hints.Distinct(StringComparer.Ordinal).Count() == 1
            ? ChannelVerdict.LikelySingleSameChannel
            : ChannelVerdict.LikelyDual;
    }

    private static readonly Regex Ryzen =
        new(@"Ryzen\s+\d\s+(?<series>[789])\d{3}(?<suffix>[A-Z0-9]*)\b", Options);
    private static readonly Regex IntelCore =
        new(@"\bi[3579]-(?<gen>1[234])\d{3}(?<suffix>[A-Z]*)\b", Options);
    private static readonly Regex CoreUltra =
        new(@"Ultra\s+\d\s+2\d{2}(?<suffix>[A-Z]*)\b", Options);

    /// <summary>AMD desktop suffixes.</summary>
    private static readonly HashSet<string> AmdDesktopSuffixes =
        new(StringComparer.OrdinalIgnoreCase) { "", "X", "X3D", "XT", "F", "G", "GE", "E" };

    /// <summary>Intel desktop suffixes; mobile ones are not listed.</summary>
    private static readonly HashSet<string> IntelDesktopSuffixes =
        new(StringComparer.OrdinalIgnoreCase) { "", "K", "KF", "KS", "F", "T" };

    /// <summary>
    /// The memory controller's maximum for a processor, by the vendor tables.
    /// Null for anything that is not desktop DDR5, which is the only place the
    /// four-sticks-versus-two rule exists.
    /// </summary>
    public static PlatformMemoryLimit? LimitFor(string? processorName, MemoryGeneration generation)
    {
        // Any generation other than DDR5 returns null before the name is read, so LPDDR5 gets no
        // limit either.
        if (generation != MemoryGeneration.Ddr5 || string.IsNullOrWhiteSpace(processorName))
        {
            return null;
        }

        var ryzen = Ryzen.Match(processorName);
        // The suffix must be a listed desktop one. A Ryzen name with any other suffix falls
        // through to the Intel patterns and then to null.
        if (ryzen.Success && AmdDesktopSuffixes.Contains(ryzen.Groups["suffix"].Value))
        {
            // Only 9 and 8 are named. The pattern allows only 7, 8 or 9, so every other match is
            // the 7000 series.
            return ryzen.Groups["series"].Value switch
            {
                "9" => new("AMD Ryzen 9000", "AMD", 5600, 3600),
                "8" => new("AMD Ryzen 8000", "AMD", 5200, 3600),
                _ => new("AMD Ryzen 7000", "AMD", 5200, 3600)
            };
        }

        var core = IntelCore.Match(processorName);
        if (core.Success && IntelDesktopSuffixes.Contains(core.Groups["suffix"].Value))
        {
            // Intel quote the 12th generation at 4800 and 13 and 14 at 5600.
            return core.Groups["gen"].Value == "12"
                ? new("Intel Core 12th gen", "Intel", 4800, 4000)
                : new($"Intel Core {core.Groups["gen"].Value}th gen", "Intel", 5600, 4000);
        }

        var ultra = CoreUltra.Match(processorName);
        if (ultra.Success && IntelDesktopSuffixes.Contains(ultra.Groups["suffix"].Value))
        {
            return new("Intel Core Ultra 200S", "Intel", 6400, 4800);
        }

        // Anything else, including Pentium and Celeron, is left unclaimed rather
        // than guessed at: a wrong limit would turn a 5600 into a finding.
        return null;
    }

    /// <summary>The verdict on a module's running speed.</summary>
    public static SpeedVerdict Judge(
        int? actualMts,
        int? standardMts,
        int? ratedMts,
        int stickCount,
        MemoryGeneration generation,
        PlatformMemoryLimit? limit)
    {
        if (actualMts is not int running)
        {
            return SpeedVerdict.Unknown;
        }

        // This is checked first, so modules at their rated speed are AtRated even in a four-module
        // DDR5 setup. With a rated 6000, a running 5900 still counts.
        if (ratedMts is int rated && running >= rated - Tolerance)
        {
            return SpeedVerdict.AtRated;
        }

        // This comes before the null-rated check, so four or more DDR5 modules get a verdict
        // against the platform table even when no part number decoded.
        if (generation == MemoryGeneration.Ddr5 && stickCount >= 4)
        {
            return limit is null
                ? SpeedVerdict.FourSticksNoTable
                : running >= limit.FourStickMts - Tolerance
                    ? SpeedVerdict.AtFourStickLimit
                    : SpeedVerdict.BelowFourStickLimit;
        }

        // Below the rated figure, or with none, nothing further can be said without it.
        if (ratedMts is null)
        {
            return SpeedVerdict.Unknown;
        }

        // For example, a DDR5 module rated 6000 and running 4800 with a standard of 4800 is at
        // standard speed, the usual sign that XMP or EXPO is off. Running 5200 against the same
        // figures is below rated.
        return standardMts is int standard && Math.Abs(running - standard) <= Tolerance
            ? SpeedVerdict.AtStandardSpeed
            : SpeedVerdict.BelowRated;
    }

    /// <summary>Sizes in whole units, 1024 based.</summary>
    public static string StickSize(long? bytes)
    {
        // Null, zero and negative sizes all read as unknown rather than 0 MB.
        if (bytes is null || bytes <= 0)
        {
            return "unknown size";
        }

        // Math.Round rounds halves to even, so 2.5 GB shows as 2 GB and 1.5 GB as 2 GB. Anything
        // under 1 GB is shown in MB, for example 512 MB.
        var gb = bytes.Value / 1024d / 1024 / 1024;
        return gb >= 1
            ? $"{Math.Round(gb):0} GB"
            : $"{Math.Round(bytes.Value / 1024d / 1024):0} MB";
    }

    /// <summary>How a transfer rate is written: 6000 MT/s, never 6000 MHz.</summary>
    public static string Mts(int mts) => $"{mts.ToString("0", CultureInfo.CurrentCulture)} MT/s";

    /// <summary>
    /// One vendor's part number scheme: the pattern that recognises it and how
    /// a match is read.
    /// </summary>
    private sealed record Decoder(Regex Pattern, Func<Match, RatedMemory?> Read);
}
