using System;
using System.Collections.Generic;
using System.Linq;
using LanviVan.Core.Licensing;

namespace LanviVan.Core.Background;

/// <summary>Everything the automatic application update needs, and nothing it has to look up itself.</summary>
/// <remarks>The pieces the background chain also produces - whether the autopilot dialog completed - are taken here
/// rather than read from the window, so the update can be driven from the tray with the window closed.</remarks>
/// <param name="Settings">The technician's settings.</param>
/// <param name="Access">The effective access.</param>
/// <param name="AutopilotCompleted">Whether the autopilot dialog completed.</param>
/// <param name="OnAcPower">Reads the power source at the moment a step runs.</param>
public sealed record AppAutoUpdateInputs(
    PlusSettings Settings,
    TechnicianAccess Access,
    bool AutopilotCompleted,
    Func<bool?>? OnAcPower);

/// <summary>What the automatic chain did.</summary>
/// <param name="Ran">Nothing ran when the policy or the power source said so - it is not an error, so no failure page.</param>
/// <param name="Summary">A summary for a window that is open to show.</param>
/// <param name="Notification">The balloon line, or null when there is nothing worth a notification.</param>
/// <param name="Apps">One outcome per application the update handled.</param>
/// <param name="Listed">The candidates to list in a window, or null.</param>
public sealed record AppAutoUpdateResult(
    bool Ran,
    string? Summary,
    string? Notification,
    IReadOnlyList<AppUpdateAppOutcome> Apps,
    IReadOnlyList<AppUpdateCandidate>? Listed)
{
    /// <summary>How many outcomes have this kind - for the window's grouped lines and the page's counts.</summary>
    public int Count(AppUpdateOutcomeKind kind) => Apps.Count(a => a.Kind == kind);

    /// <summary>No run at all: the policy or the power source stopped it before anything was checked. Not an error, so no
    /// failure page and no enlarged window.</summary>
    public static AppAutoUpdateResult Quiet { get; } = new(false, null, null, [], null);
}
