namespace LanviVan.Core.Setup;

/// <summary>
/// A Windows package full name taken apart: <c>Name_Version_Architecture_ResourceId_PublisherId</c>.
/// Built only by <see cref="AppxPackages.Parse"/>, so every part has the shape Windows gives it.
/// </summary>
/// <param name="FullName">The whole name as Windows gave it.</param>
/// <param name="Name">The package identity name.</param>
/// <param name="PublisherId">The 13-character publisher hash.</param>
public sealed record PackageFullName(string FullName, string Name, string PublisherId)
{
    /// <summary>The package family name: the identity name and the publisher hash.</summary>
    public string FamilyName => Name + "_" + PublisherId;
}
