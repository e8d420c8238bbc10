namespace LanviVan.Core.Diagnostics;

/// <summary>The record a crash was read from.</summary>
public enum CrashSource
{
    /// <summary>Kernel-Power event 41: the system rebooted without shutting down cleanly.</summary>
    KernelPower41,

    /// <summary>Windows Error Reporting event 1001 carrying the bug check.</summary>
    BugCheck1001,

    /// <summary>EventLog event 6008: the previous shutdown was unexpected.</summary>
    EventLog6008,

    /// <summary>
    /// The same record as <see cref="EventLog6008"/>. The evidence reader writes one name and the
    /// incident builder looks up the other, so they must be one value or the 6008 time is never used.
    /// </summary>
    DirtyShutdown6008 = EventLog6008,

    /// <summary>A fatal WHEA hardware error.</summary>
    WheaFatal,

    /// <summary>A memory dump file left on disk.</summary>
    Dump,
}
