namespace LanviVan.Core.Platform;

/// <summary>
/// One Windows service as its registry key and the service manager describe it: enough to judge
/// whether it may be set to start by hand, and to put it back.
/// </summary>
public sealed record ServiceRecord
{
    /// <summary>The key name under HKLM\SYSTEM\CurrentControlSet\Services.</summary>
    public required string Name { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>The SERVICE_* type bits: 0x10 own process, 0x20 shared, low nibble drivers, 0xC0 per-user.</summary>
    public int ServiceType { get; init; }

    /// <summary>0 boot, 1 system, 2 automatic, 3 manual, 4 disabled.</summary>
    public int StartType { get; init; }

    /// <summary>An automatic service Windows starts a little after the rest.</summary>
    public bool DelayedAutoStart { get; init; }

    /// <summary>ImagePath as read from the registry.</summary>
    public string? BinaryPath { get; init; }

    /// <summary>The account it runs as (ObjectName).</summary>
    public string? Account { get; init; }

    /// <summary>The launch protection level; 0 means none.</summary>
    public int LaunchProtected { get; init; }

    /// <summary>The services that depend on this one.</summary>
    public IReadOnlyList<string> Dependents { get; init; } = [];

    /// <summary>It was running when it was read.</summary>
    public bool Running { get; init; }
}

/// <summary>The two start types the startup manager ever writes.</summary>
public enum ServiceStartChoice
{
    /// <summary>SERVICE_AUTO_START (2), with or without delayed start.</summary>
    Automatic,

    /// <summary>SERVICE_DEMAND_START (3): started when a program needs it.</summary>
    Manual
}
