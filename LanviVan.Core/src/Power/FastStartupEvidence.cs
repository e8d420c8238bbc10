namespace LanviVan.Core.Power;

/// <summary>Why Fast Startup looks like it is keeping this PC from a full restart, as <see cref="PowerRules.FastStartup"/> decides.</summary>
public enum FastStartupEvidence
{
    /// <summary>Nothing to say.</summary>
    None,

    /// <summary>A restart Windows asked for has waited for days.</summary>
    RestartWaiting,

    /// <summary>Only fast starts for weeks, no full restart.</summary>
    NoFullRestart,
}
