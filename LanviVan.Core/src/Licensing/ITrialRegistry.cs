namespace LanviVan.Core.Licensing;

/// <summary>
/// One machine-wide text slot kept apart from the data folder, so a record survives a reinstall or
/// a wiped data folder. <see cref="LicenseService"/> uses one for the trial and one for the
/// Founders year, each merged with its file copy.
/// </summary>
public interface ITrialRegistry
{
    /// <summary>The stored one-line text, or null when it is absent or cannot be read.</summary>
    string? Read();

    /// <summary>Stores the text. False when it could not be written.</summary>
    bool Write(string text);
}
