using System.Reflection;
using System.Text.RegularExpressions;

namespace LanviVan.Core.Updating;

/// <summary>
/// Where a running copy finds a published update.
///
/// Two routes, tried in order: the website's manifest, then the GitHub
/// release's. A single manifest URL set in update.json can override both,
/// and the repository a build was compiled from is recorded in its assembly
/// metadata where the running copy can read it back.
/// </summary>
public static class UpdateSource
{
    /// <summary>
    /// Private because only ReleaseRepo reads it back from the assembly metadata.
    /// </summary>
    private const string MetadataKey = "LanviVan.ReleaseRepo";

    /// <summary>
    /// The manifest's file name among a GitHub release's downloads.
    /// </summary>
    public const string ManifestFileName = "update-manifest.json";

    /// <summary>
    /// The default manifest, first route: the website's copy.
    /// </summary>
    public const string WebsiteManifestUrl = "https://updates.example/updates/update-manifest.json";

    /// <summary>
    /// The download page offered when whichever manifest source answered can't
    /// be downloaded after all: a bung installer file, a mirror that's missed a
    /// release, or anything else with a human at the other end.
    /// </summary>
    public const string WebsiteDownloadPage = "https://updates.example/download/";

    /// <summary>
    /// <c>owner/name</c>, and nothing else. The slash is mandatory.
    /// </summary>
    internal const string RepoPatternText = @"^[A-Za-z0-9][A-Za-z0-9-]{0,38}/[A-Za-z0-9._-]{1,100}\z";

    /// <summary>
    /// The first route's manifest, the website's.
    /// </summary>
    public static string? DefaultManifestUrl => WebsiteManifestUrl;

    /// <summary>The same name through GitHub, the second home every release still publishes.</summary>
    public static string? GitHubManifestUrl => ManifestUrlFor(ReleaseRepo);

    /// <summary>
    /// The plainest place to browse the release when the manifest can't be
    /// reached, which is the website's download page.
    /// </summary>
    public static string? LatestReleasePage => WebsiteDownloadPage;

    /// <summary>
    /// <paramref name="repo"/>'s releases page, or <c>null</c> when it
    /// isn't a repository at all. It is the same shape a download route takes,
    /// without a path.
    /// </summary>
    internal static string? ReleasePageFor(string? repo)
    {
        string? clean = Clean(repo);
        return clean is null ? null : $"https://github.com/{clean}/releases/latest";
    }

    /// <summary>
    /// The configured manifest URL when one is set, otherwise the built-in one.
    /// </summary>
    internal static string? EffectiveManifestUrl(string? configured, string? builtIn) =>
        string.IsNullOrWhiteSpace(configured) ? builtIn : configured.Trim();

    /// <summary>
    /// Every URL to try, in order, for where a running copy finds a published
    /// update.
    ///
    /// A manifest set in <c>update.json</c> is used alone unless it is already
    /// one of the fixed routes. Otherwise the website leads, GitHub follows.
    /// </summary>
    public static IReadOnlyList<string> ManifestCandidates(string? configured)
        => ManifestCandidates(configured, WebsiteManifestUrl, GitHubManifestUrl);

    internal static IReadOnlyList<string> ManifestCandidates(string? configured,
                                                             string? website,
                                                             string? gitHub)
    {
        // The website always leads. The null-forgiving operator assumes the caller passes a
        // website URL, as the public overload does with the constant.
        var candidates = new List<string> { website! };
        // GitHub is added only when this build recorded a valid owner/name. Otherwise the route is
        // simply absent.
        if (!string.IsNullOrWhiteSpace(gitHub)) candidates.Add(gitHub.Trim());

        if (!string.IsNullOrWhiteSpace(configured))
        {
            var chosen = configured.Trim();
            // A chosen URL that is already one of the fixed routes keeps the whole set.
            if (!candidates.Any(c => string.Equals(c, chosen, StringComparison.OrdinalIgnoreCase)))
                return [chosen];
        }

        // Removes a GitHub URL that happens to equal the website URL, so no route is tried twice.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Where one publishing source's manifest lives, validated the same way.</summary>
    internal static string? ManifestUrlFor(string? repo)
    {
        string? clean = Clean(repo);
        return clean is null
            ? null
            : $"https://github.com/{clean}/releases/latest/download/{ManifestFileName}";
    }

    /// <summary>
    /// Normalise a stored release source, refusing anything that isn't
    /// <c>owner/name</c>.
    /// </summary>
    internal static string? Clean(string? repo)
    {
        // Blank input counts as no repository, so URL builders return null instead of a malformed
        // link.
        if (string.IsNullOrWhiteSpace(repo)) return null;
        var value = repo.Trim();
        if (!RepoPattern.IsMatch(value)) return null;

        // `.` and `..` satisfy the name pattern but are relative paths, not repositories.
        string name = value[(value.IndexOf('/') + 1)..];
        // Only the name part is checked. The owner pattern must start with a letter or digit, so
        // "." cannot be an owner.
        return name is "." or ".." ? null : value;
    }

    private static readonly Regex RepoPattern = new(RepoPatternText, RegexOptions.CultureInvariant);

    /// <summary>
    /// The <c>owner/name</c> this build was compiled from, or <c>null</c> when
    /// none was recorded.
    /// </summary>
    public static string? ReleaseRepo { get; } = Clean(
        typeof(UpdateSource).Assembly
            .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == MetadataKey)?.Value);
}
