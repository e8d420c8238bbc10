using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Diagnostics;

/// <summary>
/// A Windows crash (memory) dump: its <c>PAGE</c> header recognised and the bugcheck
/// code, parameters and timestamp read out of it.
/// </summary>
public sealed record CrashDumpInfo(
    /// <summary>The dump's path.</summary>
    string Path,
    /// <summary>Whether this is a 64-bit dump: <c>DU64</c> kernel dump.</summary>
    bool Is64Bit,
    /// <summary>The bugcheck code.</summary>
    uint BugCheckCode,
    /// <summary>The file's up to 4 bug check parameters.</summary>
    IReadOnlyList<ulong> Parameters,
    /// <summary>The machine this dump was taken on (IMAGE_FILE_MACHINE_AMD64 and so on).</summary>
    uint? MachineType,
    /// <summary>The dump type.</summary>
    uint? DumpType,
    /// <summary>When the dump header says the system went down, or null when it is lying.</summary>
    DateTime? CrashTimeUtc,
    /// <summary>The dump's size in bytes.</summary>
    long FileSize,
    /// <summary>When the file was written, for when the header's timestamp is unusable.</summary>
    DateTime FileTimeUtc)
{
    /// <summary>The best answer to "when": the header's crash time when it is sane; the file's timestamp otherwise.</summary>
    public DateTime BestTimeUtc => CrashTimeUtc ?? FileTimeUtc;

    /// <summary>The machine type as a short word — <c>x64</c>, <c>ARM64</c>, <c>x86</c> — or <c>unknown</c>/hex.</summary>
    public string MachineWord => MachineType switch
    {
        0x8664 => "x64",
        0xAA64 => "ARM64",
        0x14C => "x86",
        null => "unknown",
        var other => "0x" + other.Value.ToString("X"),
    };

    /// <summary>The dump type as a word — <c>full</c>, <c>kernel</c>, <c>small (minidump)</c> — or the raw code.</summary>
    public string DumpTypeWord => DumpType switch
    {
        1 => "full",
        2 => "kernel",
        4 => "small (minidump)",
        5 => "bitmap (kernel or automatic)",
        null => "unknown",
        var other => other.Value.ToString(),
    };
}

/// <summary>
/// Reads the <c>PAGE</c> header a Windows memory dump starts with — the bugcheck code, its
/// parameters, and the time of the crash — without loading or parsing the dump itself.
/// </summary>
public static class CrashDumpHeader
{
    /// <summary>Bytes read from the front of a dump — enough for the header and its bug check parameters.</summary>
    public const int HeaderBytes = 8192;

    /// <summary>Parses the header out of up to <see cref="HeaderBytes"/> bytes of a dump's start.</summary>
    /// <param name="header">At least 96 bytes; the fields read are all near the front.</param>
    /// <param name="path">The path.</param>
    /// <param name="fileSize">The file's size in bytes.</param>
    /// <param name="fileTimeUtc">The file's last write time, for when the crash time is unusable.</param>
    /// <param name="nowUtc">The clock the crash time is measured against; injectable for tests.</param>
    /// <returns>The parsed <see cref="CrashDumpInfo"/>, or null when this is not a dump this reader understands.</returns>
    public static CrashDumpInfo? Parse(
        ReadOnlySpan<byte> header,
        string path,
        long fileSize,
        DateTime fileTimeUtc,
        DateTime? nowUtc = null)
    {
        // Anything shorter than 96 bytes is rejected before any fixed offset is sliced, so the
        // 32-bit reads up to byte 60 and the 64-bit reads up to byte 96 (4 parameters of 8 bytes
        // from offset 64) cannot throw.
        if (header.Length < 96 || !header[..4].SequenceEqual("PAGE"u8))
        {
            return null;
        }

        var signature = header.Slice(4, 4);
        var now = nowUtc ?? DateTime.UtcNow;

        if (signature.SequenceEqual("DU64"u8))
        {
            var parameters = new ulong[4];
            for (var i = 0; i < 4; i++)
            {
                // 64-bit dumps hold each parameter as 8 bytes from offset 64, so parameter 3 spans
                // bytes 88 to 95, the last bytes the 96-byte minimum guarantees.
                parameters[i] = BinaryPrimitives.ReadUInt64LittleEndian(header.Slice(64 + (i * 8), 8));
            }

            return new CrashDumpInfo(
                path,
                Is64Bit: true,
                BugCheckCode: BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(56, 4)),
                Parameters: parameters,
                MachineType: BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(48, 4)),
                DumpType: header.Length >= 3996 ? BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(3992, 4)) : null,
                CrashTimeUtc: header.Length >= 4016 ? SaneFileTime(BinaryPrimitives.ReadInt64LittleEndian(header.Slice(4008, 8)), now) : null,
                FileSize: fileSize,
                FileTimeUtc: fileTimeUtc);
        }

        if (signature.SequenceEqual("DUMP"u8))
        {
            var parameters = new ulong[4];
            for (var i = 0; i < 4; i++)
            {
                // 32-bit dumps hold each parameter as 4 bytes from offset 44, widened to ulong so
                // both layouts share one Parameters shape; parameter 3 ends at byte 60.
                parameters[i] = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(44 + (i * 4), 4));
            }

            return new CrashDumpInfo(
                path,
                Is64Bit: false,
                BugCheckCode: BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(40, 4)),
                Parameters: parameters,
                MachineType: BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(32, 4)),
                DumpType: header.Length >= 3980 ? BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(3976, 4)) : null,
                CrashTimeUtc: header.Length >= 4040 ? SaneFileTime(BinaryPrimitives.ReadInt64LittleEndian(header.Slice(4032, 8)), now) : null,
                FileSize: fileSize,
                FileTimeUtc: fileTimeUtc);
        }

        // A PAGE header with any other signature is treated as unrecognised, the same as a file
        // that is not a dump.
        return null;
    }

    /// <summary>A Windows FILETIME read out of a dump header, or null when it is empty or lying.</summary>
    internal static DateTime? SaneFileTime(long fileTime, DateTime nowUtc)
    {
        // Zero or negative means the field was never filled in; FromFileTimeUtc would throw on a
        // negative value anyway.
        if (fileTime <= 0)
        {
            return null;
        }

        try
        {
            var when = DateTime.FromFileTimeUtc(fileTime);
            // Rejects times before 2000 and more than a day past now, so garbage bytes fall back
            // to the file's write time; the day of slack allows for clock skew between the crashed
            // system and the reader.
            return when.Year >= 2000 && when <= nowUtc.AddDays(1) ? when : null;
        }
        catch (ArgumentOutOfRangeException)
        {
            // A value beyond DateTime's range makes FromFileTimeUtc throw, which counts as
            // unusable rather than as a failure.
            return null;
        }
    }

    /// <summary>Reads the header of the dump at this path, or null when the file is not one this reader understands or could not be read.</summary>
    /// <param name="path">The path to the dump.</param>
    /// <param name="logger">Logs why a file was skipped; null for silence.</param>
    /// <param name="moduleId">The calling module's identifier, woven into the log's module column.</param>
    [SupportedOSPlatform("windows")]
    public static CrashDumpInfo? Read(string path, ActionLogger? logger, string moduleId)
    {
        try
        {
            var fileInfo = new FileInfo(path);
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 4096,
                FileOptions.SequentialScan);
            var header = new byte[HeaderBytes];
            // With throwOnEndOfStream false, a file shorter than HeaderBytes returns what it has,
            // and Parse decides whether that is enough.
            var read = stream.ReadAtLeast(header, HeaderBytes, throwOnEndOfStream: false);
            // Only the bytes actually read are passed on, so the zero-filled tail of the buffer is
            // never mistaken for header fields.
            var info = Parse(header.AsSpan(0, read), path, fileInfo.Length, fileInfo.LastWriteTimeUtc);
            if (info is null)
            {
                logger?.Debug("Not a kernel dump this tool can read: " + path, moduleId);
            }

            return info;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only I/O and permission errors are caught, so an unreadable file is logged and
            // skipped while any other exception still surfaces.
            logger?.Debug("Could not read crash dump " + path + ": " + ex.Message, moduleId);
            return null;
        }
    }
}
