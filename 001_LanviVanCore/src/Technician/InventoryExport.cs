using System.Collections.Generic;

namespace LanviVan.Core.Technician;

//---------------------------------------------------------------------------
/// <summary>
/// Options controlling an inventory export.
/// </summary>
//---------------------------------------------------------------------------
public sealed record InventoryExportOptions(
    bool RedactUserName = false,
    bool RedactComputerName = false)
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// Default options — no redaction.
    /// </summary>
    //---------------------------------------------------------------------------
    public static InventoryExportOptions None { get; } = new();
}

//---------------------------------------------------------------------------
/// <summary>
/// Result of an inventory export.
/// </summary>
//---------------------------------------------------------------------------
public sealed record InventoryExportResult(
    string Folder,
    IReadOnlyList<string> Files,
    IReadOnlyList<string> Errors)
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// True if the export wrote at least one file without errors.
    /// </summary>
    //---------------------------------------------------------------------------
    public bool Succeeded => Errors.Count == 0 && Files.Count > 0;
}
