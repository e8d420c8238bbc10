using System.Collections.Generic;

namespace LanviVan.Core.Technician;

/// <summary>
/// How healthy a drive is judged to be.
/// </summary>
public enum DriveVerdict
{
    /// <summary>
    /// Declared in order of rising severity, so default(DriveVerdict) is Healthy, the zero value.
    /// </summary>
    Healthy,

    Caution,

    Failing,

    Critical,

    /// <summary>The drive shares too little about itself for a call.</summary>
    Unknown,

    /// <summary>The checks' name for <see cref="Healthy"/>.</summary>
    Good = Healthy,

    /// <summary>The checks' name for <see cref="Caution"/>.</summary>
    Watch = Caution,

    /// <summary>The checks' name for <see cref="Failing"/>.</summary>
    BackUpNow = Failing,
}

/// <summary>The verdict plus the reasons that produced it.</summary>
public sealed record DriveAssessment(DriveVerdict Verdict, IReadOnlyList<string> Reasons);
