namespace LanviVan.Core.Drivers;

/// <summary>Reads the third-party packages in the driver store.</summary>
public interface IDriverStoreReader
{
    /// <summary>Every package that did not come with Windows, unsorted.</summary>
    IReadOnlyList<DriverPackage> Packages();
}
