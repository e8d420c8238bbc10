using System;
using System.IO;
using System.Collections.Generic;

namespace LanviVan.Core.Startup;

/// <summary>
/// Everything about this machine the advisor is allowed to consider, as replaceable probes, so a
/// test can hand over the answer it wants.
/// </summary>
public sealed class StartupFacts
{
    /// <summary>
    /// Whether a file exists, by path. Defaults to the real file system, unlike the service and
    /// task probes.
    /// </summary>
    public Func<string, bool> FileExists { get; init; } = File.Exists;

    /// <summary>Whether a service exists, by service name. No service is known unless one is supplied.</summary>
    public Func<string, bool> ServiceExists { get; init; } = _ => false;

    /// <summary>Whether a scheduled task exists. No task is known unless one is supplied.</summary>
    public Func<string, bool> ScheduledTaskExists { get; init; } = _ => false;

    /// <summary>Slow starts seen before, keyed by startup item key, e.g. <c>hkcu:AvaApp</c>.</summary>
    public IReadOnlyDictionary<string, SlowStartNote> SlowStarts { get; init; } =
        new Dictionary<string, SlowStartNote>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Slow services seen before, by service name.</summary>
    public IReadOnlyDictionary<string, SlowStartNote> SlowServices { get; init; } =
        new Dictionary<string, SlowStartNote>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A shared instance with every default: real file checks, no services, no tasks, no slow
    /// starts. Its dictionaries are read-only views, so sharing it is fine.
    /// </summary>
    public static StartupFacts None { get; } = new();
}
