namespace LanviVan.Core.Drivers;

/// <summary>
/// In-memory snapshot of the Windows Update policy settings that govern driver-update scan
/// results.
/// </summary>
public sealed record DriverPolicyFacts
{
    /// <summary>Group-policy <c>ExcludeWUDriversInQualityUpdate</c> value, or <c>null</c> when unset.</summary>
    public int? ExcludeDriversPolicy { get; init; }

    /// <summary>MDM <c>ExcludeWUDriversInQualityUpdate</c> value, or <c>null</c> when unset.</summary>
    public int? ExcludeDriversMdm { get; init; }

    /// <summary><c>true</c> when the host is WSUS-managed.</summary>
    public bool UsesWsus { get; init; }

    /// <summary>Driver source policy value, or <c>null</c>.</summary>
    public int? DriverSourcePolicy { get; init; }
}
