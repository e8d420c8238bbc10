namespace LanviVan.Core.Licensing;

/// <summary>What decoding one stored record (the file or the registry value) found.</summary>
public enum TrialSlot
{
    /// <summary>Nothing stored.</summary>
    Missing,

    /// <summary>A record that decodes and whose checksum adds up.</summary>
    Valid,

    /// <summary>Something is stored, but it is malformed or its checksum does not add up.</summary>
    Damaged,
}
