namespace LanviVan.Core.Updating;

/// <summary>
/// The sentences the update flow reports, built in one place so every caller
/// says the same thing about a copy that's ahead of what's published.
/// </summary>
/// <remarks>
/// The published feed names the public release, while this copy may be
/// testing what comes next.
/// </remarks>
public static class UpdateWording
{
    /// <param name="current">What's running. May carry an unpublished fourth part.</param>
    /// <param name="published">What the feed named, or <c>null</c> when it carried none.</param>
    public static (string Message, string Title) NothingToInstall(
        System.Version current, System.Version? published)
    {
        var run = Three(current);
        if (published is not null && run > Three(published))
        {
            return ($"Brightfix {run} is a test version, newer than the public release ({Three(published)})",
                    "Test version");
        }

        return ($"Brightfix {run} is up to date", "Up to date");
    }

    /// <summary>
    /// The sentence shown when a portable copy declines an update. Portable
    /// means the zip carries everything, so the fix is to go and get the zip.
    /// </summary>
    /// <param name="releasePage">Where to get it, or <c>null</c> when nowhere is known.</param>
    public static string PortableUpdateNote(
        System.Version current, System.Version available, string? releasePage)
    {
        // Without a known page the wording points back to wherever the copy came from instead of
        // naming a link.
        string get = releasePage is null
            ? $"Get Brightfix-Portable-{Three(available)}.zip from the place you got this copy, " +
              "on your own computer, and copy it to the drive."
            : $"On your own computer, download Brightfix-Portable-{Three(available)}.zip from " +
              $"{releasePage} and copy it to the drive.";

        return $"This portable copy is {Three(current)}. It is not updated on this PC. {get}";
    }

    /// <summary>
    /// An unset Build (-1) becomes 0, so 2.1 shows as 2.1.0. Revision is dropped.
    /// </summary>
    private static System.Version Three(System.Version v) => new(v.Major, v.Minor, System.Math.Max(v.Build, 0));
}
