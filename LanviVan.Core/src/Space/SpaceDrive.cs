namespace LanviVan.Core.Space;

/// <summary>A drive that can be scanned, with its figures when it was read.</summary>
/// <param name="Path">Its root, such as <c>C:\</c>.</param>
/// <param name="Label">The name to show, such as "Windows (C:)".</param>
/// <param name="TotalBytes">Its size.</param>
/// <param name="FreeBytes">Bytes free on it.</param>
public sealed record SpaceDrive(string Path, string Label, long TotalBytes, long FreeBytes)
{
    /// <summary>Bytes in use; never below zero.</summary>
    public long UsedBytes => Math.Max(0, TotalBytes - FreeBytes);
}
