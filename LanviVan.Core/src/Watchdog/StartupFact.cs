using LanviVan.Core.DeepStartup;

namespace LanviVan.Core.Watchdog;

// One autostart entry and its flag set. Value carries the signer.
internal sealed record StartupFact(
    string Scope, string Id, string Name, string Signer, AutorunArea Area,
    IReadOnlyList<(AutorunFlag Flag, string Detail)> Flags
) : IScopedFact
{
    /// <summary>
    /// Value is set once from Signer at construction, so a with-expression that changes Signer
    /// leaves Value holding the old signer.
    /// </summary>
    public string Value { get; } = Signer;
    public bool Flagged => Flags.Count > 0;
}
