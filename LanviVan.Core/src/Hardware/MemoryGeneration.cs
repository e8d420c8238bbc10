namespace LanviVan.Core.Hardware;

/// <summary>
/// The memory generation a stick reports through its SMBIOS memory type. <see cref="Unknown"/> is 0 on purpose:
/// the advisor's <c>FirstOrDefault(g =&gt; g != Unknown)</c> falls back to it when no stick says.
/// </summary>
public enum MemoryGeneration
{
    Unknown = 0,
    Ddr3,
    Ddr4,
    Ddr5,
    Lpddr3,
    Lpddr4,
    Lpddr5,
}
