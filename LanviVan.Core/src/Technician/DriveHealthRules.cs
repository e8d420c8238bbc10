using System.Buffers.Binary;
using System.Globalization;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Technician;

/// <summary>
/// The rules for reading a drive's own account of its health and turning it into a call a
/// person can act on.
/// </summary>
/// <remarks>
/// NVMe drives report through their SMART / Health Information log page, which is asked for
/// with the query built by <see cref="BuildNvmeHealthQuery"/> and read back with
/// <see cref="ParseNvmeAnswer"/>. Other drives report through the SMART attribute table read
/// by <see cref="ParseSmart"/>. Windows's reliability counters are used alongside both.
/// </remarks>
public static class DriveHealthRules
{
    /// <summary>
    /// Size of the protocol-specific data block in the query, which the log page follows.
    /// </summary>
    public const int ProtocolDataSize = 40;

    /// <summary>Size of the NVMe health log page.</summary>
    public const int NvmeHealthLogSize = 512;

    /// <summary>
    /// Where the protocol-specific data starts inside the query and inside the answer: after
    /// the property id and the query type.
    /// </summary>
    public const int ProtocolDataOffsetInQuery = 8;

    /// <summary>
    /// The SMART attribute ids with something to say about a drive's health.
    /// </summary>
    public const int Reallocated = 5, SpinRetry = 10, PowerOnHoursId = 9, PowerCycleCount = 12;

    public const int ReportedUncorrectable = 187, Temperature = 194;
    public const int ReallocationEvents = 196, CurrentPending = 197, OfflineUncorrectable = 198;
    public const int UdmaCrcErrors = 199;

    /// <summary>Temperatures in C above which an SSD and a hard drive count as hot.</summary>
    public const int HotSsdC = 70, HotHardDriveC = 55;

    public const uint CriticalMinutesWorthWatching = 60;

    /// <summary>More reallocated sectors than this counts as many.</summary>
    public const long ManyReallocated = 50;

    /// <summary>
    /// The query for the NVMe health log: property id, query type, then the protocol-specific
    /// data block (NVMe, log page, health information log, the offset of the data area from
    /// the block and its length), followed by room for the log page itself.
    /// </summary>
    /// <returns>The query and its data area, ready for <c>DeviceIoControl</c>.</returns>
    public static byte[] BuildNvmeHealthQuery()
    {
        // 8 bytes of property id and query type, plus the 40 byte protocol block, plus the 512
        // byte log: 560 bytes in all. The log page lands at offset 48.
        byte[] query = new byte[ProtocolDataOffsetInQuery + ProtocolDataSize + NvmeHealthLogSize];
        Span<byte> descriptor = query.AsSpan(0);
        BinaryPrimitives.WriteInt32LittleEndian(descriptor[0..], 50); // StorageDeviceProtocolSpecificProperty
        BinaryPrimitives.WriteInt32LittleEndian(descriptor[4..], 0); // PropertyStandardQuery
        BinaryPrimitives.WriteInt32LittleEndian(descriptor[8..], 3); // ProtocolTypeNvme
        BinaryPrimitives.WriteInt32LittleEndian(descriptor[12..], 2); // NVMe data type: log page
        BinaryPrimitives.WriteInt32LittleEndian(descriptor[16..], 2); // health information log
        // Offset 0 within the log page, so the whole page is asked for from its start.
        BinaryPrimitives.WriteInt32LittleEndian(descriptor[20..], 0);
        // The data offset is counted from the start of the protocol block, which itself starts at
        // byte 8. So 40 places the log at byte 8 + 40 = 48, right where the array leaves room for
        // it.
        BinaryPrimitives.WriteInt32LittleEndian(descriptor[24..], ProtocolDataSize);
        BinaryPrimitives.WriteInt32LittleEndian(descriptor[28..], NvmeHealthLogSize);
        return query;
    }

    /// <summary>
    /// Reads the log page out of the answer to <see cref="BuildNvmeHealthQuery"/>.
    /// </summary>
    /// <remarks>
    /// Returns null when the answer is not there or does not look like one, which is the
    /// same answer as "this drive has nothing to say about itself". The lengths in the
    /// answer are checked against what was returned rather than trusted.
    /// </remarks>
    public static NvmeHealth? ParseNvmeAnswer(ReadOnlySpan<byte> answer, int returned)
    {
        // 48 bytes is the smallest answer that covers the 8 byte header and the 40 byte protocol
        // block. Anything shorter, or a count larger than the span, gives null rather than a read
        // past the end.
        if (returned < 48 || answer.Length < returned)
            return null;

        int populated = BinaryPrimitives.ReadInt32LittleEndian(answer[0..]);
        int offset = BinaryPrimitives.ReadInt32LittleEndian(answer[4..]);

        // Both header fields must read 48. Any other value means the answer does not have the
        // layout this method reads, so nothing after it is used.
        if (populated != 48 || offset != 48)
            return null;

        // The data area has to lie wholly inside what was returned.
        int dataOffset = BinaryPrimitives.ReadInt32LittleEndian(answer[24..]);
        int dataLength = BinaryPrimitives.ReadInt32LittleEndian(answer[28..]);

        // As in the query, the offset counts from the protocol block at byte 8. For example, an
        // offset of 40 puts the data at byte 48.
        int dataStart = ProtocolDataOffsetInQuery + dataOffset;
        // The start plus the part actually read, which is capped at 512, must fit in the returned
        // count. With a full page that needs at least 48 + 512 = 560 bytes. A length under 200 is
        // turned away because the parser reads up to byte 199.
        if (dataOffset < ProtocolDataSize || dataLength < 200
            || dataStart + Math.Min(dataLength, NvmeHealthLogSize) > returned)
            return null;

        // A drive reporting more than 512 bytes is read only for its first 512.
        return ParseNvmeHealthLog(answer.Slice(dataStart, Math.Min(dataLength, NvmeHealthLogSize)));
    }

    /// <summary>
    /// The 512 byte SMART / Health Information log page, laid out as the NVMe spec lays it
    /// out.
    /// </summary>
    public static NvmeHealth? ParseNvmeHealthLog(ReadOnlySpan<byte> log)
    {
        // The last field read is the 4 byte value at 196, so 200 bytes is the minimum. The 128 bit
        // counters at 32 to 191 also fall inside that.
        if (log.Length < 200)
            return null;

        byte criticalWarning = log[0];

        // Kelvin; a reading outside 201 to 499 is treated as not reported.
        ushort temperatureK = BinaryPrimitives.ReadUInt16LittleEndian(log[1..]);
        // 300 K gives 27 C. A value of 0 or one far out of range is dropped rather than shown as
        // an absurd temperature.
        int? temperatureC = temperatureK is <= 200 or >= 500 ? null : temperatureK - 273;

        return new NvmeHealth(criticalWarning, temperatureC,
            log[3], log[4], log[5],
            ReadCounter(log, 32), ReadCounter(log, 48), ReadCounter(log, 112), ReadCounter(log, 128),
            ReadCounter(log, 144), ReadCounter(log, 160), ReadCounter(log, 176),
            BinaryPrimitives.ReadUInt32LittleEndian(log[192..]),
            BinaryPrimitives.ReadUInt32LittleEndian(log[196..]));
    }

    /// <summary>
    /// A 128 bit counter from the log page, as its low 64 bits, or <see cref="ulong.MaxValue"/>
    /// when the high 64 bits are in use.
    /// </summary>
    internal static ulong ReadCounter(ReadOnlySpan<byte> s, int at)
    {
        ulong low = BinaryPrimitives.ReadUInt64LittleEndian(s[at..]);
        ulong high = BinaryPrimitives.ReadUInt64LittleEndian(s[(at + 8)..]);
        // Any counter that does not fit in 64 bits saturates to ulong.MaxValue instead of showing
        // its wrapped low half.
        return high == 0 ? low : ulong.MaxValue;
    }

    /// <summary>The named warning bits, in the wording a person reads.</summary>
    public static IReadOnlyList<string> CriticalWarnings(byte bits)
    {
        var named = new List<string>();
        if ((bits & 0x01) != 0) named.Add("its spare space is below the safe level");
        if ((bits & 0x02) != 0) named.Add("it is too hot or too cold");
        if ((bits & 0x04) != 0) named.Add("it reports its reliability has dropped");
        if ((bits & 0x08) != 0) named.Add("it has switched itself to read-only");
        if ((bits & 0x10) != 0) named.Add("its power-loss backup has failed");
        if ((bits & 0x20) != 0) named.Add("its persistent memory has become read-only");
        return named;
    }

    /// <summary>
    /// The SMART attribute table: 2 bytes of version, then up to 30 rows of 12 bytes holding
    /// the id, two flag bytes, the current and worst values and six raw bytes. The thresholds
    /// come in the same layout, with the threshold in the byte after the id.
    /// </summary>
    public static IReadOnlyList<SmartAttribute> ParseSmart(byte[]? data, byte[]? thresholds)
    {
        var attributes = new List<SmartAttribute>();
        if (data is null || data.Length < 2 + 12) return attributes;

        var limits = new Dictionary<int, int>();
        if (thresholds is not null)
            for (int i = 2; i + 12 <= thresholds.Length && i < 2 + 30 * 12; i += 12)
                if (thresholds[i] != 0) limits[thresholds[i]] = thresholds[i + 1];

        // The same 30 row cap and whole-row bound as the threshold table.
        for (int i = 2; i + 12 <= data.Length && i < 2 + 30 * 12; i += 12)
        {
            int id = data[i];
            if (id == 0) continue; // unused slot

            long raw = 0;
            // The six raw bytes start at row offset 5 and are little-endian, so the last byte read
            // ends up lowest. For example, raw bytes 10 27 00 00 00 00 (hex) give 0x2710 = 10000.
            // Six bytes fit in a long, so the value is never negative.
            for (int b = 5; b >= 0; b--) raw = (raw << 8) | data[i + 5 + b];

            // The current value is at row offset 3 and the worst at 4. The threshold is null when
            // the threshold table has no row for this id.
            attributes.Add(new SmartAttribute(id, data[i + 3], data[i + 4], raw,
                limits.TryGetValue(id, out var limit) ? limit : null));
        }

        return attributes;
    }

    /// <summary>
    /// The temperature from the low byte of the raw value, or null when that byte is zero or
    /// 100 and over rather than a believable reading.
    /// </summary>
    public static int? SmartTemperature(IReadOnlyList<SmartAttribute> smart)
    {
        var t = smart.FirstOrDefault(a => a.Id == Temperature);
        if (t is null) return null;
        long lowByte = t.Raw & 0xFF;
        // For example, a raw value of 0x0000_0014_0021 gives 0x21 = 33 C. The higher bytes, which
        // can hold other readings, are ignored.
        return lowByte is 0 or >= 100 ? null : (int)(t.Raw & 0xFF);
    }

    /// <summary>Power-on hours, from the low 32 bits of the raw value.</summary>
    public static long? SmartPowerOnHours(IReadOnlyList<SmartAttribute> smart)
    {
        var h = smart.FirstOrDefault(a => a.Id == PowerOnHoursId);
        // Only the low 32 bits are kept, so anything a drive packs into the upper raw bytes does
        // not inflate the hour count.
        return h is null ? null : h.Raw & 0xFFFFFFFF;
    }

    /// <summary>The raw value of an attribute, or null when the drive does not report it.</summary>
    private static long? Raw(IReadOnlyList<SmartAttribute> smart, int id) =>
        smart.FirstOrDefault(a => a.Id == id)?.Raw;

    /// <summary>
    /// The name of a SMART attribute, said out loud.
    /// </summary>
    public static string SmartName(int id) => id switch
    {
        1 => "Read error rate",
        3 => "Spin-up time",
        4 => "Start/stop count",
        5 => "Reallocated sectors",
        7 => "Seek error rate",
        9 => "Power-on hours",
        10 => "Spin retry count",
        12 => "Power cycle count",
        173 => "Wear leveling count",
        177 => "Wear leveling count",
        181 => "Program fail count",
        182 => "Erase fail count",
        187 => "Reported uncorrectable errors",
        188 => "Command timeouts",
        190 => "Airflow temperature",
        194 => "Temperature",
        196 => "Reallocation events",
        197 => "Current pending sectors",
        198 => "Offline uncorrectable sectors",
        199 => "Interface CRC errors",
        231 => "SSD life left",
        233 => "Media wearout indicator",
        241 => "Total LBAs written",
        242 => "Total LBAs read",
        _ => $"Attribute {id.ToString(CultureInfo.InvariantCulture)}",
    };

    /// <summary>Minutes said the way a person says them: in minutes below 90, otherwise in rounded hours.</summary>
    public static string Minutes(uint minutes) =>
        minutes < 90 ? Words.Count(minutes, "minute", "minutes") : $"about {Math.Round(minutes / 60.0).ToString(CultureInfo.InvariantCulture)} hours";

    /// <summary>
    /// The temperature the drive said it was at when asked, which is not the worst it has
    /// been.
    /// </summary>
    public static int? CurrentTemperature(PhysicalDriveFacts d) =>
        d.Nvme?.TemperatureC is { } nvme ? nvme
        : d.Counters?.TemperatureC is > 0 and < 120 ? d.Counters.TemperatureC
        : SmartTemperature(d.Smart);

    /// <summary>
    /// How much of the drive's life has gone, as a percentage.
    /// </summary>
    public static int? Wear(PhysicalDriveFacts d) => d.Nvme is not null ? d.Nvme.PercentageUsed : d.Counters?.WearPercent;

    /// <summary>
    /// The call on a drive, and the reasons for it, from everything it said about itself. Signs that data is
    /// already being lost (a failure prediction, unreadable sectors, media errors, a drive past its spare or its
    /// rated life) mean <see cref="DriveVerdict.BackUpNow"/>; signs of wear or heat mean
    /// <see cref="DriveVerdict.Watch"/>; a drive that shared nothing beyond Windows' own health flag is
    /// <see cref="DriveVerdict.Unknown"/>.
    /// </summary>
    public static DriveAssessment Assess(PhysicalDriveFacts d)
    {
        ArgumentNullException.ThrowIfNull(d);
        var failing = new List<string>();
        var watch = new List<string>();

        if (d.SmartPredictsFailure == true) failing.Add("the drive itself predicts it will fail");
        // MSFT_PhysicalDisk HealthStatus: 0 healthy, 1 warning, 2 unhealthy, 5 unknown.
        if (d.HealthStatus == 2) failing.Add("Windows reports it as unhealthy");
        else if (d.HealthStatus == 1) watch.Add("Windows reports a warning for it");

        if (d.Nvme is { } nvme)
        {
            // The temperature bit is heat, not damage, so it only asks for watching.
            foreach (string warning in CriticalWarnings((byte)(nvme.CriticalWarning & ~0x02))) failing.Add(warning);
            if ((nvme.CriticalWarning & 0x02) != 0) watch.Add(CriticalWarnings(0x02)[0]);
            if ((nvme.CriticalWarning & 0x01) == 0 && nvme.AvailableSpareThreshold > 0 && nvme.AvailableSpare < nvme.AvailableSpareThreshold)
                failing.Add("its spare space is below the safe level");
            if (nvme.MediaErrors > 0) failing.Add($"it has had {Words.Count((long)Math.Min(nvme.MediaErrors, long.MaxValue), "error", "errors")} it could not recover data from");
            if (nvme.CriticalTemperatureMinutes >= CriticalMinutesWorthWatching)
                watch.Add($"it has spent {Minutes(nvme.CriticalTemperatureMinutes)} above its critical temperature");
        }

        if (d.Counters is { } c && (c.ReadErrorsUncorrected is > 0 || c.WriteErrorsUncorrected is > 0))
            failing.Add("it has failed to read or write data");

        long? pending = Raw(d.Smart, CurrentPending);
        long? offline = Raw(d.Smart, OfflineUncorrectable);
        long? reported = Raw(d.Smart, ReportedUncorrectable);
        long? reallocated = Raw(d.Smart, Reallocated);
        if (pending is > 0) failing.Add($"{Words.Count(pending.Value, "sector is", "sectors are")} waiting to be reallocated");
        if (offline is > 0 || reported is > 0) failing.Add("it has sectors it could not read");
        if (reallocated is > ManyReallocated) failing.Add($"{Words.Count(reallocated.Value, "sector has", "sectors have")} been replaced");
        else if (reallocated is > 0) watch.Add($"{Words.Count(reallocated.Value, "sector has", "sectors have")} been replaced");
        if (Raw(d.Smart, ReallocationEvents) is > 0 && reallocated is not > 0) watch.Add("it has moved data away from weak sectors");
        if (Raw(d.Smart, SpinRetry) is > 0) watch.Add("its motor has needed more than one try to spin up");
        if (Raw(d.Smart, UdmaCrcErrors) is > 0) watch.Add("data has been garbled on the way through its cable or connector");

        // An attribute at or below the failure threshold its maker set is that maker's own "failing" call.
        foreach (SmartAttribute a in d.Smart.Where(a => a.Threshold is > 0 && a.Current <= a.Threshold))
            failing.Add($"{SmartName(a.Id).ToLowerInvariant()} is past the limit its maker set");

        if (Wear(d) is int wear)
        {
            if (wear >= 100) failing.Add($"it has used {wear}% of its rated life");
            else if (wear >= 80) watch.Add($"it has used {wear}% of its rated life");
        }

        if (CurrentTemperature(d) is int celsius && celsius >= (d.IsHardDrive ? HotHardDriveC : HotSsdC))
            watch.Add($"it is running hot at {celsius} C");

        if (failing.Count > 0) return new DriveAssessment(DriveVerdict.BackUpNow, failing.Distinct().ToList());
        if (watch.Count > 0) return new DriveAssessment(DriveVerdict.Watch, watch.Distinct().ToList());

        // Windows' own health flag alone says too little (USB adapters report it for anything), so a good call
        // needs the drive's own readings.
        bool said = d.Nvme is not null || d.Smart.Count > 0 || d.SmartPredictsFailure is not null
                    || d.Counters is { } r && (r.WearPercent is not null || r.ReadErrorsUncorrected is not null
                                               || r.WriteErrorsUncorrected is not null || r.PowerOnHours is not null);
        return new DriveAssessment(said ? DriveVerdict.Good : DriveVerdict.Unknown, []);
    }

    /// <summary>How the call stands, in a word a person can act on.</summary>
    public static string VerdictText(DriveVerdict v) => v switch
    {
        DriveVerdict.Good => "Good",
        DriveVerdict.Watch => "Watch",
        DriveVerdict.BackUpNow => "Back up now",
        _ => "Not enough information",
    };

    /// <summary>
    /// A verdict as a finding severity.
    /// </summary>
    public static FindingSeverity Severity(DriveVerdict v) => v switch
    {
        DriveVerdict.Good => FindingSeverity.Good,
        DriveVerdict.Watch => FindingSeverity.Warning,
        DriveVerdict.BackUpNow => FindingSeverity.Problem,
        _ => FindingSeverity.Info,
    };

    /// <summary>
    /// What to do with the call. The important sentence is the order: a failing drive is
    /// backed up before it is examined, because examining it is what finishes it off.
    /// </summary>
    public static string Advice(PhysicalDriveFacts d, DriveAssessment a) => a.Verdict switch
    {
        DriveVerdict.BackUpNow => $"This drive may fail soon: {Words.List(a.Reasons, 4)}. Back up your files now, before anything else, then replace the drive. Do not run chkdsk /r, a surface scan or a defrag on it first: those read or move every part of the drive and can finish off one that is failing.",
        DriveVerdict.Watch => $"Worth keeping an eye on: {Words.List(a.Reasons, 4)}. Keep a current backup and check again in a few weeks.",
        DriveVerdict.Good => "No signs of wear or errors.",
        _ when d.IsUsb => "This drive is connected over USB, and most USB adapters hide a drive's health details, so Brightfix cannot say how healthy it is. Connect it directly inside a computer to check it.",
        _ => "This drive does not share its health details, so Brightfix cannot say how healthy it is.",
    };

    /// <summary>Hours as hours and as years, because 35000 hours means nothing and four years means something.</summary>
    public static string PowerOnText(long hours)
    {
        // 8760 hours is 365 days and shows as "1.0 years" (365 / 365.25 rounds up). Anything under
        // 365 days is shown in whole days.
        double days = hours / 24.0;
        return days >= 365
            ? $"{hours.ToString("N0", CultureInfo.InvariantCulture)} hours ({(days / 365.25).ToString("0.0", CultureInfo.InvariantCulture)} years)"
            : $"{hours.ToString("N0", CultureInfo.InvariantCulture)} hours ({days.ToString("0", CultureInfo.InvariantCulture)} days)";
    }

    /// <summary>
    /// Everything read from the drive, one line per source, for a technician.
    /// </summary>
    public static string TechnicianDetail(PhysicalDriveFacts d)
    {
        // A missing value prints as "not reported" rather than an empty field, so a gap stays
        // visible in the report.
        static string N(long? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "not reported";
        var lines = new List<string>
        {
            $"Model {d.Model ?? d.Name}, firmware {d.Firmware ?? "not reported"}, bus {InventoryRules.BusTypeName(d.BusType) ?? "unknown"}, " +
            $"media {InventoryRules.MediaTypeName(d.MediaType) ?? "unknown"}, size {(d.SizeBytes is { } s ? ByteSize.Format(s) : "unknown")}",
            $"MSFT_PhysicalDisk: HealthStatus {N(d.HealthStatus)}, OperationalStatus {(d.OperationalStatus.Count == 0 ? "not reported" : string.Join(",", d.OperationalStatus))}",
        };

        if (d.Nvme is { } nvme)
        {
            // The warning bits are shown raw in hex. Their meanings are the ones CriticalWarnings
            // puts into words.
            lines.Add($"NVMe health log: critical warning 0x{nvme.CriticalWarning:X2}, temperature {(nvme.TemperatureC is { } t ? t + " C" : "not reported")}, " +
                $"available spare {nvme.AvailableSpare}% (threshold {nvme.AvailableSpareThreshold}%), percentage used {nvme.PercentageUsed}%");
            // A null byte count prints as "very large" rather than as a number, so a counter too
            // big to convert is not shown as a small or wrapped amount.
            lines.Add($"Data read {(nvme.BytesRead is { } rb ? ByteSize.Format(rb) : "very large")}, written {(nvme.BytesWritten is { } wb ? ByteSize.Format(wb) : "very large")}, " +
                $"power cycles {nvme.PowerCycles}, power-on hours {nvme.PowerOnHours}, unsafe shutdowns {nvme.UnsafeShutdowns}, " +
                $"media errors {nvme.MediaErrors}, error log entries {nvme.ErrorLogEntries}, minutes above warning temperature {nvme.WarningTemperatureMinutes}, " +
                $"above critical {nvme.CriticalTemperatureMinutes}");
        }
        else if (d.NvmeUnavailable is not null)
            lines.Add($"NVMe health log: {d.NvmeUnavailable}");

        if (d.Counters is { } c)
            lines.Add($"MSFT_StorageReliabilityCounter: temperature {N(c.TemperatureC)} (max {N(c.TemperatureMaxC)}), wear {N(c.WearPercent)}, " +
                $"power-on hours {N(c.PowerOnHours)}, read errors corrected {N(c.ReadErrorsCorrected)} uncorrected {N(c.ReadErrorsUncorrected)}, " +
                $"write errors corrected {N(c.WriteErrorsCorrected)} uncorrected {N(c.WriteErrorsUncorrected)}, " +
                $"start-stop cycles {N(c.StartStopCycles)} of {N(c.StartStopCyclesMax)}, load-unload cycles {N(c.LoadUnloadCycles)}");

        // Null means the drive gave no prediction, and then no line is written at all rather than
        // "no".
        if (d.SmartPredictsFailure is { } predict) lines.Add($"SMART predict failure: {(predict ? "yes" : "no")}");

        // Rows come out in the order they appeared in the drive's table. Empty slots were already
        // skipped by ParseSmart.
        foreach (SmartAttribute a in d.Smart)
            lines.Add($"SMART {a.Id.ToString(CultureInfo.InvariantCulture),3} {SmartName(a.Id)}: current {a.Current}, worst {a.Worst}, " +
                $"threshold {a.Threshold?.ToString(CultureInfo.InvariantCulture) ?? "?"}, raw {a.Raw.ToString(CultureInfo.InvariantCulture)}");

        // Lines are joined with the platform's newline. Numbers use the invariant culture, so the
        // report reads the same on any locale.
        return string.Join(Environment.NewLine, lines);
    }
}
