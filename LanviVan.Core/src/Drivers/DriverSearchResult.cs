namespace LanviVan.Core.Drivers;

/// <summary>
/// A Microsoft Update driver-catalogue search result. <c>Problem == null</c> means success with an
/// empty or populated list; <c>Problem != null</c> means the scan failed.
/// </summary>
/// <param name="Updates">Entries matching the search. Empty on successful zero-match scans.</param>
/// <param name="Problem">Failure category, or <c>null</c> on success.</param>
/// <param name="HResult">HRESULT associated with the failure, or <c>null</c>.</param>
public sealed record DriverSearchResult(
    IReadOnlyList<DriverUpdateInfo> Updates,
    string? Problem = null,
    int? HResult = null)
{
    /// <summary>
    /// <c>true</c> when no problem was reported.
    /// </summary>
    public bool Succeeded => Problem is null;
}
