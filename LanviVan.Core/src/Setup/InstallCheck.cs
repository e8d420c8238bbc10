namespace LanviVan.Core.Setup;

/// <summary>
/// Whether one catalogued program is already on the computer.
/// </summary>
/// <param name="Offer">The catalogue entry that was looked for.</param>
/// <param name="Installed">True or false when winget answered; null when it could not tell, which still offers the install.</param>
/// <param name="Detail">Why it could not tell, for the "Could not check" row; null otherwise.</param>
public sealed record InstallCheck(InstallOffer Offer, bool? Installed, string? Detail);
