namespace LanviVan.Core.Jobs;

/// <summary>The program's name as it appears on customer pages and in their file names.</summary>
public static class ProgramBrand
{
    /// <summary>The name printed on reports, estimates and invoices.</summary>
    public const string ToolName = "Brightfix";

    /// <summary>
    /// The start of every page file name. <see cref="CustomerReport.IsOwnReport"/> recognises the
    /// program's own files by it, so it must not change.
    /// </summary>
    public const string FilePrefix = "Brightfix";
}
