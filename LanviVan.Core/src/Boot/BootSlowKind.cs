namespace LanviVan.Core.Boot;

/// <summary>
/// What slowed a startup, by the Diagnostics-Performance event id Windows logged it under. Stored
/// by name in the startup history.
/// </summary>
public enum BootSlowKind
{
    /// <summary>Any other slow-startup event (ids 104 to 110 apart from 109).</summary>
    Other = 0,

    /// <summary>A program that starts with Windows (event 101).</summary>
    Application = 101,

    /// <summary>A driver (event 102).</summary>
    Driver = 102,

    /// <summary>A service (event 103).</summary>
    Service = 103,

    /// <summary>A device (event 109).</summary>
    Device = 109,
}
