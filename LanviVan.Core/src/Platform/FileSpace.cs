using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LanviVan.Core.Platform;

/// <summary>
/// Measures how much a file really takes on disk, which the logical length does not always say.
/// </summary>
/// <remarks>
/// Most files have the same logical and on-disk size, so the length is trusted there and nothing
/// else is done. Where a file may differ, Windows has to be asked, because compression and sparse
/// ranges make the two disagree. A file that cannot be measured that way keeps its logical length.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class FileSpace
{
    private const uint InvalidFileSize = 0xFFFFFFFF;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetCompressedFileSizeW(string fileName, out uint fileSizeHigh);

    /// <summary>The space a file occupies, which is its length unless it is sparse or compressed.</summary>
    public static long OnDisk(FileInfo file)
    {
        // A null file takes no space rather than throwing.
        if (file is null) return 0;

        try
        {
            // Only sparse, compressed or reparse-point files cost a native call; for the rest the
            // length is the answer.
            return MayDifferOnDisk(file.Attributes) ? OnDisk(file.FullName, file.Length) : file.Length;
        }
        catch
        {
            // If attributes or the native call fail, the length is used, and zero if even that
            // cannot be read.
            return SafeLength(file);
        }
    }

    /// <summary>Whether a file with these attributes may occupy different space on disk from its length.</summary>
    /// <remarks>
    /// Compression and sparse ranges both mean a file's contents are stored differently from how
    /// long they are, and a reparse point may have no contents of its own at all.
    /// </remarks>
    internal static bool MayDifferOnDisk(FileAttributes attributes) =>
        (attributes & (FileAttributes.SparseFile | FileAttributes.ReparsePoint | FileAttributes.Compressed)) != 0;

    /// <summary>The size a file actually occupies, where the OS will say.</summary>
    /// <remarks>
    /// <c>GetCompressedFileSize</c> answers for compressed and sparse files alike; where it fails,
    /// the logical size is returned.
    /// </remarks>
    public static long OnDisk(string path, long logicalSize)
    {
        try
        {
            uint low = GetCompressedFileSizeW(path, out uint high);
            // All ones in the low part is also a valid low half of a large size, so it means
            // failure only when a last error is set.
            if (low == InvalidFileSize && Marshal.GetLastWin32Error() != 0) return logicalSize;

            // The two 32-bit halves combine into one size, e.g. high 1 and low 0 give 4294967296
            // bytes.
            long onDisk = ((long)high << 32) + low;

            // A corrupt report is no better than a missing one.
            return onDisk < 0 ? logicalSize : onDisk;
        }
        catch (System.ComponentModel.Win32Exception) { return logicalSize; }
        catch (EntryPointNotFoundException) { return logicalSize; }
    }

    /// <summary>A file's length, or zero where it cannot be read.</summary>
    public static long SafeLength(FileInfo file)
    {
        try { return file.Length; }
        catch { return 0; }
    }

    /// <summary>
    /// Whether the file is sparse or compressed.
    /// </summary>
    public static bool IsSparseOrCompressed(FileInfo file)
    {
        try
        {
            var attributes = file.Attributes;
            // All bits set is the invalid-attributes value, which would otherwise read as sparse
            // and compressed.
            if (attributes == (FileAttributes)(-1)) return false;

            return (attributes & FileAttributes.SparseFile) != 0
                   || (attributes & FileAttributes.Compressed) != 0;
        }
        catch { return false; }
    }
}
