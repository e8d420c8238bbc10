namespace LanviVan.Core.Drivers;

/// <summary>
/// The result code WUA reports for an individual update's install attempt.
/// </summary>
public sealed record DriverInstallOutcome(int ResultCode, int HResult, bool RebootRequired, string Step)
{
    /// WUA treats Succeeded(2) and SucceededWithErrors(3) as success, so any
    /// downstream effect inspection still applies. Real failures are Failed(4),
    /// Aborted(5), and unrecognized codes.
    public bool Succeeded => ResultCode is 2 or 3;
}
