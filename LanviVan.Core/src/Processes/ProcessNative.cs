using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace LanviVan.Core.Processes;

/// <summary>
/// The raw surface behind the process showcase's one capture: every
/// process's table row, command line, image path, token, and network rows
/// in a handful of kernel calls, because invoking
/// <c>Process.GetProcesses()</c> per sample plus <c>StartTime</c> and
/// <c>Modules.get_MainModule()</c> costs tens of milliseconds per process
/// on a 1,000-process machine.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ProcessNative
{
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);
    private const int StatusBufferOverflow = unchecked((int)0x80000005);
    private const int StatusBufferTooSmall = unchecked((int)0xC0000023);
    private const int ErrorMoreData = 234;
    private const uint ErrorInsufficientBuffer = 122;

    // -- object rights, each asked for only when a read needs it --

    internal const uint ProcessQueryLimitedInformation = 0x1000;
    internal const uint ProcessQueryInformation = 0x0400;
    internal const uint ProcessTerminate = 0x0001;
    internal const uint Synchronize = 0x00100000;

    private const int SystemProcessInformationClass = 5;
    private const int ProcessBreakOnTerminationClass = 0x1D;
    private const int ProcessCommandLineInformationClass = 0x3C;
    private const uint TokenQuery = 0x0008;
    private const int TokenUserClass = 1;
    private const int TokenIntegrityLevelClass = 25;

    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;
    private const int UdpTableOwnerPid = 1;

    private const uint ScManagerEnumerateService = 0x0004;
    private const int ScEnumProcessInfo = 0;
    private const uint ServiceWin32 = 0x00000030;
    private const uint ServiceActive = 0x00000001;

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int infoClass, nint info, int length, out int returnLength);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        SafeProcessHandle process, int infoClass, nint info, int length, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern SafeProcessHandle OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(
        SafeProcessHandle process, int flags, StringBuilder name, ref int size);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(
        SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        SafeAccessTokenHandle token, int infoClass, nint info, int length, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetProcessTimes(
        SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(
        nint table, ref int size, bool order, int family, int tableClass, uint reserved);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedUdpTable(
        nint table, ref int size, bool order, int family, int tableClass, uint reserved);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumServicesStatusEx(
        nint manager, int infoLevel, uint serviceType, uint serviceState,
        nint services, int bufferSize, out int bytesNeeded, out int servicesReturned,
        ref int resumeHandle, string? groupName);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    /// <summary>Reads every process's table row: both times, counters,
    /// session, parent, and name. Image paths are absent; the caller reads
    /// whatever it must from a handle it opened itself.</summary>
    internal static List<RawProcess>? ReadProcesses(ref byte[]? buffer)
    {
        // The caller keeps the returned buffer across samples, so the pinned allocation is paid
        // once and only regrown; pinning is required because its raw address is handed to the
        // kernel.
        buffer ??= GC.AllocateUninitializedArray<byte>(512 * 1024, pinned: true);
        // Six attempts bound the growth loop; a table still growing after that yields null rather
        // than spinning.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var address = Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);
            var status = NtQuerySystemInformation(SystemProcessInformationClass, address, buffer.Length, out var needed);
            if (status == StatusInfoLengthMismatch)
            {
                // The process count races the call: leave generous headroom
                // on the retry rather than stepping by one buffer forever on
                // a busy machine.
                buffer = GC.AllocateUninitializedArray<byte>(
                    Math.Max(needed + 128 * 1024, buffer.Length * 2), pinned: true);
                continue;
            }
            // Any other failure status yields null, never a partial list; success parses the whole
            // buffer, whose length bounds the walk.
            return status != 0 ? null : Parse(address, buffer.Length);
        }
        return null;
    }

    private static List<RawProcess> Parse(nint address, int length)
    {
        var found = new List<RawProcess>(400);
        var cursor = 0;
        // Stopping before a whole entry would overrun the buffer keeps a bad offset from reading
        // past the allocation.
        while (cursor + Marshal.SizeOf<SystemProcessInformation>() <= length)
        {
            var entry = Marshal.PtrToStructure<SystemProcessInformation>(address + cursor);
            // Process ids are pointer-sized in the table but fit in an int, which every other API
            // here takes.
            var pid = (int)entry.UniqueProcessId.ToInt64();

            // The kernel reports the system and idle processes with no
            // image name at all; "System" and "System Idle Process" are the
            // names tools have shown for them.
            var name = entry.ImageName.Buffer == nint.Zero || entry.ImageName.Length == 0
                ? pid == 0 ? "System Idle Process" : "System"
                : Marshal.PtrToStringUni(entry.ImageName.Buffer, entry.ImageName.Length / 2)!;

            found.Add(new RawProcess
            {
                Pid = pid,
                ParentPid = (int)entry.InheritedFromUniqueProcessId.ToInt64(),
                Name = name,
                SessionId = (int)entry.SessionId,
                CreateTime = entry.CreateTime,
                CpuTime = entry.KernelTime + entry.UserTime,
                PrivateBytes = (long)entry.PrivatePageCount.ToUInt64(),
                WorkingSet = (long)entry.WorkingSetSize.ToUInt64(),
                PrivateWorkingSet = entry.WorkingSetPrivateSize,
                HandleCount = (int)entry.HandleCount,
                ThreadCount = (int)entry.NumberOfThreads,
                ReadBytes = entry.ReadTransferCount,
                WriteBytes = entry.WriteTransferCount,
            });

            // A zero offset marks the last entry; without this check the cursor would stay on the
            // same entry forever.
            if (entry.NextEntryOffset == 0) break;
            cursor += (int)entry.NextEntryOffset;
        }
        return found;
    }

    /// <summary>The kernel's own vocabulary in declaration order,
    /// unlikely-but-possible layout drift bounded by the cursor check in
    /// <see cref="Parse"/>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemProcessInformation
    {
        /// <summary>
        /// Field order and widths must match the kernel layout exactly; inserting, removing or
        /// resizing a field shifts every later read.
        /// </summary>
        public uint NextEntryOffset;
        public uint NumberOfThreads;
        public long WorkingSetPrivateSize;
        public uint HardFaultCount;
        public uint NumberOfThreadsHighWatermark;
        public ulong CycleTime;
        public long CreateTime;
        public long UserTime;
        public long KernelTime;
        public UnicodeString ImageName;
        public int BasePriority;
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
        public uint HandleCount;
        public uint SessionId;
        public nuint UniqueProcessKey;
        public nuint PeakVirtualSize;
        public nuint VirtualSize;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivatePageCount;
        public long ReadOperationCount;
        public long WriteOperationCount;
        public long OtherOperationCount;
        public long ReadTransferCount;
        public long WriteTransferCount;
        public long OtherTransferCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct UnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public nint Buffer;
    }

    /// <summary>The limited-rights handle the snapshot reads paths through;
    /// null for System and Idle, which refuse every open.</summary>
    internal static SafeProcessHandle? OpenForQuery(int pid)
    {
        // Pids 0 and 4 are skipped up front so no failing open is attempted for them.
        if (pid is 0 or 4) return null;
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (!handle.IsInvalid) return handle;
        // A failed open still returns a handle object, which is disposed here so it is not left to
        // the finalizer.
        handle.Dispose();
        return null;
    }

    /// <summary>The full image path; paths longer than the inline buffer
    /// retry once at the device-path limit.</summary>
    internal static string? ImagePath(SafeProcessHandle process)
    {
        // The size is in characters, is passed in and out, and on success becomes the path length
        // without the terminator.
        var size = 1024;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var path = new StringBuilder(size);
            var length = size;
            if (QueryFullProcessImageName(process, 0, path, ref length))
                return path.ToString(0, length);
            if (Marshal.GetLastWin32Error() != (int)ErrorInsufficientBuffer) return null;
            // The retry uses 32768 characters, the longest path the API can report, so a second
            // refusal yields null.
            size = 32768;
        }
        return null;
    }

    /// <summary>The undocumented command-line class the OS reports.
    /// Protected processes legitimately refuse, and System yields an empty
    /// string; both are known refusals, not errors.</summary>
    internal static string? CommandLine(SafeProcessHandle process)
    {
        var size = 2048;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // The result is a UNICODE_STRING header whose Buffer points into this same block, so
            // the text must be copied out before the finally frees it.
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var status = NtQueryInformationProcess(process, ProcessCommandLineInformationClass, buffer, size, out var needed);
                if (status is StatusBufferOverflow or StatusInfoLengthMismatch or StatusBufferTooSmall)
                {
                    // The size grows to the reported need or doubles, whichever is larger: 2048,
                    // then at least 4096, then at least 8192 bytes.
                    size = Math.Max(needed, size * 2);
                    continue;
                }
                // Any other failure, such as access denied on protected processes, yields null,
                // which is distinct from the empty string for a blank line.
                if (status != 0) return null;
                var line = Marshal.PtrToStructure<UnicodeString>(buffer);
                return line.Buffer == nint.Zero || line.Length == 0
                    ? string.Empty
                    : Marshal.PtrToStringUni(line.Buffer, line.Length / 2);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        return null;
    }

    /// <summary>ProcessBreakOnTermination: whether ending this process asks
    /// Windows to stop. Answers from one query on a limited handle; the
    /// query-rights handle is the fallback for images that refuse it.</summary>
    internal static bool? IsCritical(int pid, SafeProcessHandle limited)
    {
        // Null means unknown, not false; only a successful query yields true or false.
        var answer = BreakOnTermination(limited);
        if (answer != null) return answer;
        // The fallback handle is opened with broader rights and disposed on return; a failed open
        // keeps the answer unknown.
        using var fallback = OpenProcess(ProcessQueryInformation, false, pid);
        return fallback.IsInvalid ? null : BreakOnTermination(fallback);
    }

    private static bool? BreakOnTermination(SafeProcessHandle process)
    {
        var buffer = Marshal.AllocHGlobal(4);
        try
        {
            // The class returns a single 4-byte flag; any non-zero value counts as critical.
            return NtQueryInformationProcess(process, ProcessBreakOnTerminationClass, buffer, 4, out _) != 0
                ? null
                : Marshal.ReadInt32(buffer) != 0;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>Owner SID and mandatory-label RID from one token query;
    /// a null SID is the honest "not this time" answer (refused queries),
    /// never a guess.</summary>
    internal static (System.Security.Principal.SecurityIdentifier? Owner, IntegrityLevel Integrity) TokenFacts(
        SafeProcessHandle process)
    {
        // Without a token neither owner nor integrity can be read, so both come back as unknown
        // together.
        if (!OpenProcessToken(process, TokenQuery, out var token))
            return (null, IntegrityLevel.Unknown);
        using (token)
        {
            var owner = TokenSid(token, TokenUserClass);
            var label = TokenSid(token, TokenIntegrityLevelClass);
            var integrity = IntegrityLevel.Unknown;
            if (label != null)
            {
                // The integrity RID is the last dash-separated field of the label SID's string
                // form, so a label ending in "-X" gives X.
                var parts = label.Value.Split('-');
                if (parts.Length > 0 && long.TryParse(parts[^1], out var rid))
                    integrity = ProcessRules.IntegrityFromRid(rid);
            }
            return (owner, integrity);
        }
    }

    private static System.Security.Principal.SecurityIdentifier? TokenSid(SafeAccessTokenHandle token, int infoClass)
    {
        // This first call only sizes the buffer and is expected to fail; a non-positive size means
        // the class cannot be read.
        GetTokenInformation(token, infoClass, nint.Zero, 0, out var needed);
        if (needed <= 0) return null;
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!GetTokenInformation(token, infoClass, buffer, needed, out _)) return null;
            // Both TOKEN_USER and TOKEN_MANDATORY_LABEL begin with a SID_AND_ATTRIBUTES, so one
            // read serves both classes.
            var sidPointer = Marshal.ReadIntPtr(buffer); // SID_AND_ATTRIBUTES: Sid first
            return sidPointer == nint.Zero ? null : new System.Security.Principal.SecurityIdentifier(sidPointer);
        }
        catch (ArgumentException) { return null; }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>Every TCP and UDP endpoint, both families, in owner-indexed
    /// tables. A family the call refuses is skipped rather than failing the
    /// whole read: an IPv6-disabled stack has no v6 table.</summary>
    internal static List<NetConnection>? ReadConnections()
    {
        var any = false;
        var found = new List<NetConnection>();
        // Separate statements, not one chain: `||` would stop at the first
        // table that answered and skip the remaining ones.
        any |= ReadTable(tcp: true, AfInet, found);
        any |= ReadTable(tcp: true, AfInet6, found);
        any |= ReadTable(tcp: false, AfInet, found);
        any |= ReadTable(tcp: false, AfInet6, found);
        return any ? found : null;
    }

    private static bool ReadTable(bool tcp, int family, List<NetConnection> into)
    {
        var size = 0;
        // A null-buffer call only reports the needed size in bytes.
        if (tcp) GetExtendedTcpTable(nint.Zero, ref size, false, family, TcpTableOwnerPidAll, 0);
        else GetExtendedUdpTable(nint.Zero, ref size, false, family, UdpTableOwnerPid, 0);

        for (var attempt = 0; attempt < 4; attempt++)
        {
            // Example: a reported size of 0 becomes 8192 bytes; slack is added on every attempt
            // because rows can appear between calls.
            size = Math.Max(size, 4096) + 4096; // churn slack for the racing table
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var status = tcp
                    ? GetExtendedTcpTable(buffer, ref size, false, family, TcpTableOwnerPidAll, 0)
                    : GetExtendedUdpTable(buffer, ref size, false, family, UdpTableOwnerPid, 0);
                // Insufficient buffer updates size, and the next attempt adds slack again; after
                // four attempts the table counts as refused.
                if (status == ErrorInsufficientBuffer) continue;
                if (status != 0) return false;

                // The table starts with a 4-byte row count; rows follow at fixed strides of 24
                // (TCP v4), 56 (TCP v6), 12 (UDP v4) and 28 (UDP v6) bytes.
                var count = Marshal.ReadInt32(buffer);
                var row = buffer + 4;
                for (var i = 0; i < count; i++)
                    into.Add(tcp
                        ? (family == AfInet ? Tcp4(row + i * 24) : Tcp6(row + i * 56))
                        : (family == AfInet ? Udp4(row + i * 12) : Udp6(row + i * 28)));
                return true;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        return false;
    }

    private static uint U32(nint p, int offset) => unchecked((uint)Marshal.ReadInt32(p, offset));

    /// <summary>
    /// The v4 address is read in network byte order, which is the order the IPAddress(long)
    /// constructor expects.
    /// </summary>
    private static System.Net.IPAddress V4(nint p, int offset) => new(U32(p, offset));

    private static System.Net.IPAddress V6(nint p, int offset)
    {
        var bytes = new byte[16];
        Marshal.Copy(p + offset, bytes, 0, 16);
        return new System.Net.IPAddress(bytes);
    }

    // Row layouts are fixed by the OS; offsets mirror TCP_ROW_OWNER_PID,
    // TCP6_ROW_OWNER_PID, and the PID rows of MIB_UDP.

    private static NetConnection Tcp4(nint row)
    {
        var state = (TcpConnectionState)(int)U32(row, 0);
        return new NetConnection(
            ConnectionProtocol.Tcp,
            V4(row, 4), ProcessRules.PortFromNetworkOrder(U32(row, 8)),
            state == TcpConnectionState.Listen ? null : V4(row, 12),
            ProcessRules.PortFromNetworkOrder(U32(row, 16)),
            state, (int)U32(row, 20));
    }

    private static NetConnection Tcp6(nint row)
    {
        var state = (TcpConnectionState)(int)U32(row, 48);
        return new NetConnection(
            ConnectionProtocol.Tcp,
            V6(row, 0), ProcessRules.PortFromNetworkOrder(U32(row, 20)),
            state == TcpConnectionState.Listen ? null : V6(row, 24),
            ProcessRules.PortFromNetworkOrder(U32(row, 44)),
            state, (int)U32(row, 52));
    }

    private static NetConnection Udp4(nint row) => new(
        ConnectionProtocol.Udp,
        V4(row, 0), ProcessRules.PortFromNetworkOrder(U32(row, 4)),
        null, 0, TcpConnectionState.Unknown, (int)U32(row, 8));

    private static NetConnection Udp6(nint row) => new(
        ConnectionProtocol.Udp,
        V6(row, 0), ProcessRules.PortFromNetworkOrder(U32(row, 20)),
        null, 0, TcpConnectionState.Unknown, (int)U32(row, 24));

    /// <summary>Every active Win32 service, name and host process, one
    /// snapshot handle; null when the manager cannot be reached. The
    /// driver, kernel, and file-system types are not enumerated: they host
    /// no process whose network reads must name their service.</summary>
    internal static List<HostedService>? ReadServices()
    {
        var manager = OpenSCManager(null, null, ScManagerEnumerateService);
        if (manager == nint.Zero) return null;
        try
        {
            var found = new List<HostedService>();
            var resume = 0;
            var capacity = 64 * 1024;
            // ENUM_SERVICE_STATUS_PROCESS laid out by hand: LPTSTR
            // lpServiceName; LPTSTR lpDisplayName; SERVICE_STATUS_PROCESS
            // {dwServiceType, dwCurrentState, dwControlsAccepted,
            // dwWin32ExitCode, dwServiceSpecificExitCode, dwCheckPoint,
            // dwWaitHint, dwProcessId, dwServiceFlags} = 36 bytes.
            var step = 2 * nint.Size + 36;
            // Example: on 64-bit, 16 + 36 = 52 rounds up to a 56-byte stride; on 32-bit, 8 + 36 =
            // 44 is already aligned.
            step = (step + (nint.Size - 1)) / nint.Size * nint.Size; // struct align
            // dwProcessId is the eighth DWORD of the status block, 28 bytes after the two name
            // pointers: offset 44 on 64-bit.
            var processIdOffset = 2 * nint.Size + 28;

            for (var attempt = 0; attempt < 64; attempt++)
            {
                var buffer = Marshal.AllocHGlobal(capacity);
                try
                {
                    var ok = EnumServicesStatusEx(
                        manager, ScEnumProcessInfo, ServiceWin32, ServiceActive,
                        buffer, capacity, out var needed, out var returned, ref resume, null);
                    var error = ok ? 0 : Marshal.GetLastWin32Error();
                    // ERROR_MORE_DATA is a partial success: the rows returned are valid, and
                    // resume carries the position into the next call.
                    if (!ok && error != ErrorMoreData) return null;

                    for (var i = 0; i < returned; i++)
                    {
                        var row = buffer + i * step;
                        // The name pointers point into this same buffer, so the strings are copied
                        // out before it is freed.
                        var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(row)) ?? string.Empty;
                        var display = Marshal.PtrToStringUni(Marshal.ReadIntPtr(row, nint.Size)) ?? name;
                        var pid = Marshal.ReadInt32(row, processIdOffset);
                        // Rows reporting process id 0 are dropped, since they name no host
                        // process.
                        if (pid != 0) found.Add(new HostedService(name, display, pid));
                    }
                    if (ok) return found;
                    // Capacity grows only when not even one row fit; otherwise the same size pages
                    // onward through resume.
                    if (returned == 0) capacity = Math.Max(capacity * 2, needed + 1024);
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            // When the attempts run out, the services gathered so far are returned rather than
            // null.
            return found;
        }
        finally { CloseServiceHandle(manager); }
    }
}
