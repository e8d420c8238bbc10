using System.Management;
using System.Runtime.Versioning;

namespace LanviVan.Core.Platform;

/// <summary>
/// Empties the Delivery Optimization cache, which no folder operation can.
/// </summary>
/// <remarks>
/// The removal is asked of Delivery Optimization itself through WMI, so no PowerShell is started
/// for it, and failure to reach the interface is an answer rather than an error.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class DeliveryOptimizationCache
{
    /// <summary>
    /// The WMI namespace the cache is exposed under.
    /// </summary>
    public const string Namespace = @"root\Microsoft\Windows\DeliveryOptimization";

    /// <summary>
    /// The WMI class that lists, removes and pins the files in the cache.
    /// </summary>
    public const string ClassName = "MSFT_DeliveryOptimizationFile";

    /// <summary>
    /// The command this asks for, in the form a person can also run by hand.
    /// </summary>
    /// <remarks>
    /// The WMI call is what actually happens; this is shown where the action is recorded.
    /// </remarks>
    public const string CommandText =
        $"{ClassName}.Delete(deletePinned: false) in {Namespace}";

    /// <summary>
    /// The folder the cache occupies, for working out what was freed.
    /// </summary>
    public static string? FolderPath()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return string.IsNullOrWhiteSpace(windows)
            ? null
            : Path.Combine(windows, "ServiceProfiles", "NetworkService", "AppData",
                "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache");
    }

    /// <summary>
    /// Whether the Delivery Optimization interface is there to be asked.
    /// </summary>
    /// <remarks>
    /// Connecting is the test, rather than looking for the files: an empty cache still wants its
    /// <c>Delete</c> method answered.
    /// </remarks>
    public static bool IsAvailable()
    {
        try
        {
            using ManagementClass provider = new(Namespace, ClassName, null);
            provider.Get();
            // A class that loads but offers no Delete method cannot clear the cache, so it counts
            // as unavailable.
            return provider.Methods.Cast<MethodData>().Any(m => m.Name == "Delete");
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException
                                      or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Empties the cache through Delivery Optimization itself.
    /// </summary>
    /// <param name="timeout">How long to wait for the service before giving up.</param>
    /// <returns>Whether the call went through, and if not the code and why, for the log.</returns>
    /// <remarks>
    /// A return value of 0 reports the cache emptied. <c>deletePinned</c> stays false, so anything
    /// pinned is left.
    /// </remarks>
    public static (bool Cleared, int ReturnCode, string Message) Clear(TimeSpan? timeout = null)
    {
        try
        {
            using ManagementClass provider = new(Namespace, ClassName, null);
            using ManagementBaseObject parameters = provider.GetMethodParameters("Delete");

            // False keeps pinned content; true would remove it as well.
            parameters["deletePinned"] = false;

            // With no timeout given the call waits two minutes for the service before failing.
            InvokeMethodOptions options = new() { Timeout = timeout ?? TimeSpan.FromMinutes(2) };
            using ManagementBaseObject? result = provider.InvokeMethod("Delete", parameters, options);

            // A missing result or ReturnValue reads as 0, so it is taken as success.
            int code = ReadReturnValue(result?["ReturnValue"]);
            return code == 0
                ? (true, 0, "done")
                : (false, code, $"Delivery Optimization answered 0x{code:X8}");
        }
        catch (ManagementException ex)
        {
            // The error code is reinterpreted as a signed int so large unsigned codes keep their
            // bits, e.g. 0x80041010 stays 0x80041010 in hex.
            return (false, unchecked((int)ex.ErrorCode), ex.Message);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                      or UnauthorizedAccessException)
        {
            return (false, ex.HResult, ex.Message);
        }
    }

    /// <summary>
    /// Reads a WMI <c>uint32</c>, which is not always the type it is described as.
    /// </summary>
    internal static int ReadReturnValue(object? value) => value switch
    {
        null => 0,

        // Described as a uint32, but it may come back signed or as another numeric type.
        uint u => unchecked((int)u),
        int i => i,
        _ => unchecked((int)Convert.ToUInt32(value)),
    };

    /// <summary>
    /// What the cache takes up on disk now, everything beneath it.
    /// </summary>
    /// <remarks>
    /// Linked folders are skipped, and entries that cannot be read contribute nothing.
    /// </remarks>
    public static long OnDisk(string folder)
    {
        if (!Directory.Exists(folder)) return 0;

        long bytes = 0;
        var options = new System.IO.EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        try
        {
            foreach (var path in Directory.EnumerateFiles(folder, "*", options))
            {
                try { bytes += FileSpace.OnDisk(new FileInfo(path)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        return bytes;
    }
}
