using System.Runtime.Versioning;

namespace LanviVan.Core.Licensing;

/// <summary>
/// The machine-wide copy of the Technician mode trial record, kept beside the file copy so
/// deleting the data folder does not start a new trial.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MachineTrialRegistry : ITrialRegistry
{
    /// <summary>The value name under <see cref="MachineRegistrySlot.KeyPath"/>.</summary>
    public const string ValueName = "TechnicianTrial";

    /// <inheritdoc />
    public string? Read() => MachineRegistrySlot.Read(ValueName);

    /// <inheritdoc />
    public bool Write(string text) => MachineRegistrySlot.Write(ValueName, text);
}
