namespace LanviVan.Core.Updating;

/// <summary>
/// One file to download: either the installer or the portable zip.
/// The two are offered separately so an installed copy can be handed an installer it can run, while everyone else keeps getting the portable build.
/// </summary>
public sealed record UpdatePackage(string Url, string Sha256, long SizeBytes, string FileName, bool IsInstaller);
