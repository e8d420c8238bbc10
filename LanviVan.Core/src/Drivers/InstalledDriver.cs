namespace LanviVan.Core.Drivers;

/// <summary>
/// One row from <c>Win32_PnPSignedDriver</c> — an installed driver package on the endpoint.
/// </summary>
/// <param name="Inf">INF filename the driver was installed from (e.g.
/// <c>keyboard_166.inf</c>).</param>
/// <param name="Version">Driver version string, kept without reformatting.</param>
/// <param name="Date">Driver date, or <c>null</c> when no date is available.</param>
/// <param name="Provider">Driver provider / vendor string, or <c>null</c>.</param>
public sealed record InstalledDriver(
    string Inf,
    string Version,
    DateTime? Date,
    string? Provider);
