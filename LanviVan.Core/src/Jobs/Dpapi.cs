using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LanviVan.Core.Jobs;

/// <summary>
/// Windows data protection (CryptProtectData / CryptUnprotectData in crypt32): data sealed with a
/// key Windows keeps for this user or, in machine scope, for this computer.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Dpapi
{
    /// <summary>Never show a prompt: the program may run unattended.</summary>
    private const int CryptProtectUiForbidden = 0x1;

    /// <summary>Seal with the computer's key, so any account on this computer can open it.</summary>
    private const int CryptProtectLocalMachine = 0x4;

    /// <summary>Seals <paramref name="plain"/>; throws <see cref="Win32Exception"/> when Windows refuses.</summary>
    public static byte[] Protect(byte[] plain, byte[] entropy, bool machineScope)
    {
        var flags = CryptProtectUiForbidden | (machineScope ? CryptProtectLocalMachine : 0);
        return Run(plain, entropy, (ref DataBlob input, ref DataBlob extra, out DataBlob output) =>
            CryptProtectData(ref input, null, ref extra, IntPtr.Zero, IntPtr.Zero, flags, out output));
    }

    /// <summary>
    /// Opens data sealed by <see cref="Protect"/> with the same entropy; throws
    /// <see cref="Win32Exception"/> when it was sealed elsewhere, with other entropy, or is damaged.
    /// </summary>
    public static byte[] Unprotect(byte[] data, byte[] entropy) =>
        Run(data, entropy, (ref DataBlob input, ref DataBlob extra, out DataBlob output) =>
            CryptUnprotectData(ref input, IntPtr.Zero, ref extra, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out output));

    private delegate bool Call(ref DataBlob input, ref DataBlob entropy, out DataBlob output);

    /// <summary>
    /// Pins both inputs for the call, copies the result out, and frees the buffer Windows
    /// allocated for it.
    /// </summary>
    private static byte[] Run(byte[] data, byte[] entropy, Call call)
    {
        var dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
        var entropyHandle = GCHandle.Alloc(entropy, GCHandleType.Pinned);
        var output = default(DataBlob);
        try
        {
            var input = new DataBlob(data.Length, dataHandle.AddrOfPinnedObject());
            var extra = new DataBlob(entropy.Length, entropyHandle.AddrOfPinnedObject());
            if (!call(ref input, ref extra, out output))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var result = new byte[output.Size];
            if (output.Size > 0)
            {
                Marshal.Copy(output.Data, result, 0, output.Size);
            }
            return result;
        }
        finally
        {
            if (output.Data != IntPtr.Zero)
            {
                LocalFree(output.Data);
            }
            dataHandle.Free();
            entropyHandle.Free();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob(int size, IntPtr data)
    {
        public int Size = size;
        public IntPtr Data = data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string? description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}
