namespace LanviVan.Core.Licensing;

/// <summary>Where Technician mode stands, as <see cref="TechnicianAccess.Evaluate"/> decides it.</summary>
public enum AccessKind
{
    /// <summary>No kind at all. Never produced by an evaluation; zero so a default reads as unset.</summary>
    None = 0,

    /// <summary>No Technician key and the trial has not been started.</summary>
    TrialNotStarted,

    /// <summary>The trial is running.</summary>
    Trial,

    /// <summary>No Technician key and the trial is over (or was already used on this PC).</summary>
    TrialEnded,

    /// <summary>A Technician-or-higher key that covers this release.</summary>
    Licensed,

    /// <summary>A Technician key whose updates period ended before this release, with no trial running.</summary>
    UpdatesEnded,

    /// <summary>The App's name for <see cref="TrialNotStarted"/>.</summary>
    NotStarted = TrialNotStarted,

    /// <summary>The App's name for <see cref="Licensed"/>.</summary>
    Valid = Licensed,

    /// <summary>The App's name for the running trial, the only time-limited access there is.</summary>
    Grace = Trial,

    /// <summary>The App's name for <see cref="UpdatesEnded"/>.</summary>
    Ended = UpdatesEnded,
}

/// <summary>Where Plus stands, as <see cref="TechnicianAccess.Plus"/> decides it.</summary>
public enum PlusAccess
{
    /// <summary>No Plus. Zero, so a default reads as locked.</summary>
    None = 0,

    /// <summary>A key whose edition includes Plus and that covers this release.</summary>
    Licensed,

    /// <summary>The Founders year is running.</summary>
    Founders,

    /// <summary>A key that includes Plus, but its updates period ended before this release.</summary>
    UpdatesEnded,

    /// <summary>The App's name for <see cref="Licensed"/>.</summary>
    Valid = Licensed,

    /// <summary>The App's name for <see cref="UpdatesEnded"/>: the licence is shown as a reminder.</summary>
    OnReminder = UpdatesEnded,
}
