using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LanviVan.Core.SlowPc;

/// <summary>
/// Minimal P/Invoke wrapper over the Windows Performance Data Helper (PDH).
/// One query (an open counter set): <see cref="Collect"/> samples the whole
/// query once, then the formatted value of each counter is read, rate counters
/// being calculated between consecutive collects.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class PdhQuery : IDisposable
{
    private const uint ErrorSuccess = 0;

    // Pdh.h PDH_MORE_DATA.
    private const uint PdhMoreData = 0x800007D2;
    private const uint PdhCstatusValidData = 0;
    private const uint PdhCstatusNewData = 1;

    /// <summary>Format DOUBLE (PDH_FMT_DOUBLE).</summary>
    public const uint FmtDouble = 0x00000200;
    /// <summary>PDH_FMT_NOCAP100 - let counters like processor time exceed 100.</summary>
    public const uint FmtNoCap100 = 0x00008000;

    private nint _query;

    // PDH_FMT_COUNTERVALUE: CStatus (4) + 4-byte pad (DOUBLE aligns to 8) + double.
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    private struct PDH_FMT_COUNTERVALUE
    {
        /// <summary>
        /// The sequential layout places DoubleValue at offset 8, matching the native padding after
        /// the 4-byte status.
        /// </summary>
        public uint CStatus;
        public double DoubleValue;
    }

    // PDH_FMT_COUNTERVALUE_ITEM_W: szName (ptr) + a PDH_FMT_COUNTERVALUE;
    // contiguous array, so the walk strides the struct size.
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PDH_FMT_COUNTERVALUE_ITEM_W
    {
        public nint SzName;
        public PDH_FMT_COUNTERVALUE FmtValue;
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQueryW(
        string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounterW(
        nint query, string fullCounterPath, nint userData, out nint counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll")]
    private static extern uint PdhGetFormattedCounterValue(
        nint counter, uint format, out uint type, out PDH_FMT_COUNTERVALUE value);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArrayW(
        nint counter, uint format, ref uint bufferSize,
        out uint itemCount, nint itemBuffer);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(nint query);

    private readonly Dictionary<string, nint> _counters =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly List<string> _notAdded = [];

    /// <summary>Counter paths that could not be added on open.</summary>
    public IReadOnlyList<string> NotAdded => _notAdded;

    private PdhQuery(nint query)
    {
        _query = query;
    }

    /// <summary>
    /// Open a PDH query. Returns null when PDH is unavailable or the open
    /// fails. <see cref="Collect"/> samples all counters under it;
    /// <see cref="Dispose"/> when done.
    /// </summary>
    public static PdhQuery? Open()
    {
        try
        {
            uint status = PdhOpenQueryW(null, nint.Zero, out nint query);
            // A success status with a zero handle is still treated as failure, so an instance
            // never holds a zero query except after Dispose.
            return status == ErrorSuccess && query != nint.Zero ? new PdhQuery(query) : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only a missing pdh.dll or entry point is caught; other exceptions propagate to the
            // caller.
            return null;
        }
    }

    /// <summary>
    /// Add an English-named counter (locale-proof: unlike PdhAddCounterW it
    /// needs no localized counter name). Returns false if the counter could
    /// not be added.
    /// </summary>
    public bool Add(string path)
    {
        if (_query == nint.Zero)
        {
            return false;
        }

        try
        {
            // Counters added after a Collect have no earlier sample, so rate counters among them
            // need two more collects before they yield a value.
            uint status = PdhAddEnglishCounterW(_query, path, nint.Zero, out nint counter);
            if (status == ErrorSuccess && counter != nint.Zero)
            {
                // The path is the key under case-insensitive comparison, so re-adding the same
                // path with different casing replaces the stored handle.
                _counters[path] = counter;
                return true;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }

        // Every failed add is recorded, including a repeated path, so NotAdded may hold
        // duplicates.
        _notAdded.Add(path);
        return false;
    }

    /// <summary>True when the counter was added to this query.</summary>
    public bool Has(string path) => _counters.ContainsKey(path);

    /// <summary>
    /// Sample every counter under the query. Rate counters need two samples
    /// before a value can be read.
    /// </summary>
    public bool Collect()
        => _query != nint.Zero && PdhCollectQueryData(_query) == ErrorSuccess;

    /// <summary>
    /// Formatted value of a single counter, or null when the counter is
    /// unknown or has no valid data this cycle.
    /// </summary>
    public double? Value(string path, uint format = FmtDouble)
    {
        if (!_counters.TryGetValue(path, out nint counter))
        {
            return null;
        }

        if (PdhGetFormattedCounterValue(counter, format, out _, out var value) != ErrorSuccess)
        {
            return null;
        }

        // Only valid or new data counts; any other status, such as a rate counter with a single
        // sample so far, yields null rather than a stale number.
        return value.CStatus is PdhCstatusValidData or PdhCstatusNewData
            ? value.DoubleValue
            : null;
    }

    /// <summary>
    /// Formatted values of a multi-instance counter: (instance name, value)
    /// pairs with valid data this cycle.
    /// </summary>
    public IReadOnlyList<(string Name, double Value)> Values(string path, uint format = FmtDouble)
    {
        var list = new List<(string, double)>();
        if (!_counters.TryGetValue(path, out nint counter))
        {
            return list;
        }

        uint bufferSize = 0;
        // The first call passes no buffer so PDH reports the byte size needed; any status other
        // than PDH_MORE_DATA, or a zero size, means nothing to read.
        if (PdhGetFormattedCounterArrayW(counter, format, ref bufferSize, out _, nint.Zero)
            != PdhMoreData || bufferSize == 0)
        {
            return list;
        }

        nint buffer = Marshal.AllocHGlobal((int)bufferSize);
        try
        {
            // The second call can still fail if the instance set grew since the size query; the
            // list then comes back empty rather than partial.
            if (PdhGetFormattedCounterArrayW(counter, format, ref bufferSize, out uint itemCount, buffer)
                != ErrorSuccess)
            {
                return list;
            }

            // Items are read by stride from the start of the buffer; the instance name strings PDH
            // writes into the same buffer are reached only through SzName.
            int stride = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM_W>();
            for (int i = 0; i < itemCount; i++)
            {
                var item = Marshal.PtrToStructure<PDH_FMT_COUNTERVALUE_ITEM_W>(buffer + i * stride);
                if (item.FmtValue.CStatus is PdhCstatusValidData or PdhCstatusNewData)
                {
                    // A null name pointer becomes an empty string so the pair is still returned.
                    string name = Marshal.PtrToStringUni(item.SzName) ?? string.Empty;
                    list.Add((name, item.FmtValue.DoubleValue));
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return list;
    }

    /// <summary>Close the query handle.</summary>
    public void Dispose()
    {
        if (_query == nint.Zero)
        {
            return;
        }

        try
        {
            PdhCloseQuery(_query);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }

        // Zeroing the handle makes Dispose idempotent and makes Add and Collect return false
        // afterwards; clearing the counters makes Value and Values return nothing.
        _query = nint.Zero;
        _counters.Clear();
    }
}
