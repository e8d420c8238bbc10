using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace LanviVan.Core.Logging;

/// <summary>
/// Records what a crash actually said.
///
/// The app is a GUI program and WinExe reports nothing anywhere - no console window, no event log
/// entry. Before this, a crash before the window appeared vanished without trace.
/// </summary>
public static class CrashReport
{
    /// <summary>
    /// Writes a report into <paramref name="folder"/> and returns its path, or null if nothing
    /// could be written. Never throws - this runs when something else has already gone wrong.
    /// </summary>
    public static string? Save(string folder, Exception? error, string where, string version, DateTimeOffset when)
    {
        try
        {
            // Any failure here, such as a folder that cannot be created, lands in the outer catch,
            // keeping the never-throws promise.
            Directory.CreateDirectory(folder);
            string text = Describe(error, where, version, when);

            // Two crashes in the same second both try the same name. CreateNew keeps the earlier
            // report, so the name is stepped rather than loosened.
            string stem = $"crash-{when:yyyyMMdd-HHmmss}";
            // Names run stem.txt, stem-2.txt up to stem-99.txt; after 99 taken names the method
            // gives up and returns null.
            for (int n = 1; n < 100; n++)
            {
                string path = Path.Combine(folder, n == 1 ? $"{stem}.txt" : $"{stem}-{n}.txt");
                try
                {
                    // CreateNew fails if the name exists, so an earlier report is never
                    // overwritten.
                    using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                    using var writer = new StreamWriter(stream);
                    writer.Write(text);
                    return path;
                }
                catch (IOException) when (File.Exists(path))
                {
                    // Something holds this name already - probably an earlier report from the
                    // same second. Try the next one.
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The report text itself, with no filesystem behind it.</summary>
    [SuppressMessage("Security", "CA1416:Validate platform compatibility",
        Justification = "OSVersion.VersionString is the whole point here: a text report naming the running Windows build. " +
                        "The .NET analyser reads it as Windows-only, but a crash report is text on any platform.")]
    public static string Describe(Exception? error, string where, string version, DateTimeOffset when)
    {
        // A null error adds nothing after the blank line, so the report is the header alone.
        return
            $"{AppInfo.Name} {version}{Environment.NewLine}" +
            $"Time: {when:yyyy-MM-dd HH:mm:ss zzz}{Environment.NewLine}" +
            $"Where: {where}{Environment.NewLine}" +
            $"Windows: {Environment.OSVersion.VersionString}{Environment.NewLine}" +
            Environment.NewLine +
            error;
    }
}
