using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LanviVan.Core.Safety;

/// <summary>
/// Who is signed in to the Windows session this process runs in, as Remote Desktop Services
/// reports it. An elevated copy started with another administrator's password still runs in the
/// signed-in person's session, so this names the person at the keyboard rather than the process
/// account.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SessionUser
{
    private const int WTSUserName = 5;
    private const int WTSDomainName = 7;
    private static readonly IntPtr CurrentServer = IntPtr.Zero;

    /// <summary>
    /// <c>DOMAIN\name</c> (or just the name when the session gives no domain) of the user signed in
    /// to this process's session, or null when the session has nobody signed in or cannot be read.
    /// </summary>
    public static string? ForCurrentProcess()
    {
        try
        {
            int session = Process.GetCurrentProcess().SessionId;
            string? name = Query(session, WTSUserName);
            if (string.IsNullOrWhiteSpace(name)) return null;

            string? domain = Query(session, WTSDomainName);
            return string.IsNullOrWhiteSpace(domain) ? name : $@"{domain}\{name}";
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                        or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // No Remote Desktop Services here: the caller falls back to the console account.
            return null;
        }
    }

    private static string? Query(int sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformationW(CurrentServer, sessionId, infoClass, out IntPtr buffer, out _))
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSQuerySessionInformationW(
        IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr pMemory);
}
