using System.Runtime.Versioning;

namespace LanviVan.Core.Licensing;

/// <summary>
/// The machine-wide copy of the Founders year record. The Founders year always belongs to this PC,
/// so its copy sits in the machine's registry rather than with the program.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MachineFoundersRegistry : ITrialRegistry
{
    /// <summary>The value name under <see cref="MachineRegistrySlot.KeyPath"/>.</summary>
    public const string ValueName = "FoundersYear";

    /// <inheritdoc />
    public string? Read() => MachineRegistrySlot.Read(ValueName);

    /// <inheritdoc />
    public bool Write(string text) => MachineRegistrySlot.Write(ValueName, text);
}
