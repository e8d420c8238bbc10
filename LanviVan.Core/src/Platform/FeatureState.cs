namespace LanviVan.Core.Platform;

/// <summary>The state of a Windows recovery feature, as the recovery readers report it.</summary>
public enum FeatureState
{
    /// <summary>Turned on.</summary>
    On,

    /// <summary>Turned off.</summary>
    Off,

    /// <summary>This version of Windows does not have it.</summary>
    NotAvailable,

    /// <summary>It could not be read.</summary>
    CouldNotCheck,
}
