namespace LanviVan.Core.Drivers;

/// <summary>One third-party driver package in the driver store, and how many devices use it.</summary>
/// <param name="PublishedName">The name Windows gave it in the store (<c>oemNN.inf</c>).</param>
/// <param name="OriginalName">The .inf name its maker gave it, or null.</param>
/// <param name="Provider">Who provides it, or null.</param>
/// <param name="ClassName">The device class it is for, or null.</param>
/// <param name="Version">Its driver version, or null.</param>
/// <param name="Date">Its driver date, or null.</param>
/// <param name="Signer">Who signed it; null when that could not be read, and starting "Not valid" when the signature does not hold.</param>
/// <param name="DevicesUsingIt">How many present devices run on it.</param>
public sealed record DriverPackage(
    string PublishedName,
    string? OriginalName,
    string? Provider,
    string? ClassName,
    string? Version,
    DateTime? Date,
    string? Signer,
    int DevicesUsingIt)
{
    /// <summary>True when at least one device uses the package.</summary>
    public bool InUse => DevicesUsingIt > 0;
}
