namespace LanviVan.Core.Jobs;

/// <summary>The program's name as it appears on customer pages and in their file names.</summary>
public static class ProgramBrand
{
    /// <summary>The name printed on reports, estimates and invoices.</summary>
    public static string ToolName => AppInfo.Name;

    /// <summary>
    /// The start of every page file name. <see cref="CustomerReport.IsOwnReport"/> recognises the
    /// program's own files by it, so it must not change.
    /// </summary>
    public static string FilePrefix => AppInfo.Name;
}
