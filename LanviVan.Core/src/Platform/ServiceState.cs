namespace LanviVan.Core.Platform;

/// Whether a service was visible to us and what it was doing. Missing is not the same as
/// stopped: a product may not install everything, so a missing service is not a fault.
public enum ServiceState { Running, Stopped, DisablePending, Other, Missing }

/// A service name, how Windows is running it, and whether it is set to start at all.
public sealed record ServiceSnapshot(string Name, string DisplayName, ServiceState State, string StartType)
{
    /// Disabled means Windows will not start the service at boot, however healthy it is now.
    public bool IsDisabled => StartType.Equals("Disabled", StringComparison.OrdinalIgnoreCase);
}
