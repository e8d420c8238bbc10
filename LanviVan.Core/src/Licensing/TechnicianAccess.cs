namespace LanviVan.Core.Licensing;

/// <summary>
/// The one question every Technician mode screen asks, answered once: Technician mode is on
/// a licence, on a trial, or locked, and where Plus stands.
/// </summary>
/// <remarks>
/// A valid key always checks, but a release is covered only while its date is on or before
/// <see cref="LicenseInfo.UpdatesUntil"/>.
/// </remarks>
public sealed record TechnicianAccess(
    AccessKind Kind,
    LicenseCheck License,
    TrialState Trial,
    DateOnly ReleaseDate)
{
    /// <summary>The Founders year on this copy.</summary>
    public FoundersState Founders { get; init; } = FoundersState.NotOnThisCopy;

    /// <summary>True on a licence or while the trial runs.</summary>
    public bool CanUseTechnicianFeatures
        => Kind is AccessKind.Licensed or AccessKind.Trial;

    /// <summary>The licence when it checks, otherwise null.</summary>
    public LicenseInfo? ValidLicense
        => License.IsValid ? License.License : null;

    /// <summary>
    /// A valid key's edition, regardless of whether its updates period has ended; Home when there
    /// is no valid key.
    /// </summary>
    public Edition LicenseEdition
        => ValidLicense is null
            ? Edition.Home
            : Editions.ParseLicenseEdition(ValidLicense.Edition).GetValueOrDefault();

    /// <summary>
    /// Where <b>Plus</b> stands: on a licence that covers this release, on the Founders year,
    /// on a licence whose updates period has ended, or not at all.
    /// </summary>
    public PlusAccess Plus
    {
        // Order matters: a covering licence beats the Founders year, and the Founders year beats a
        // licence whose updates ended, so an active Founders year hides "updates ended".
        get
        {
            // True for any valid key whose edition includes Plus, covered or not; Technician and
            // Business count here if Editions.Includes says they include Plus.
            var included = ValidLicense is not null && Editions.Includes(LicenseEdition, Edition.Plus);
            if (included && CoversRelease(ValidLicense!, ReleaseDate))
                return PlusAccess.Licensed;
            if (Founders.IsActive)
                return PlusAccess.Founders;
            // With the Founders year inactive, a Plus-including key that no longer covers this
            // release reads as UpdatesEnded rather than None.
            return included ? PlusAccess.UpdatesEnded : PlusAccess.None;
        }
    }

    /// <summary>True where <b>Plus</b> runs: on a licence, or while the Founders year is running.</summary>
    public bool CanUsePlusFeatures => Plus is PlusAccess.Licensed or PlusAccess.Founders;

    /// <summary>The yearly plan's end date when it is 30 days or less away, otherwise null.</summary>
    public DateOnly? PlanEndingSoon(DateOnly today)
        => ValidLicense?.Expires is { } expires && expires.DayNumber - today.DayNumber <= 30
            ? expires
            : null;

    /// <remarks>
    /// A release dated on or before <see cref="LicenseInfo.UpdatesUntil"/> is covered; equality
    /// is "covered".
    /// </remarks>
    public static bool CoversRelease(LicenseInfo license, DateOnly releaseDate)
    {
        ArgumentNullException.ThrowIfNull(license);
        // Equal dates count as covered, e.g. a build dated the same day as UpdatesUntil still runs
        // Technician mode.
        return releaseDate <= license.UpdatesUntil;
    }

    /// <summary>
    /// The Home/Technician decision, with the Founders year attached.
    /// </summary>
    public static TechnicianAccess Evaluate(LicenseCheck license, TrialState trial, DateOnly releaseDate, FoundersState? founders = null)
        => EvaluateKind(license, trial, releaseDate) with { Founders = founders ?? FoundersState.NotOnThisCopy };

    /// <summary>
    /// A valid Technician licence that covers this release grants Technician mode. Otherwise a
    /// running trial does; when it does not, a Technician licence means
    /// <see cref="AccessKind.UpdatesEnded"/>, and with no licence involved the trial's own state decides.
    /// </summary>
    private static TechnicianAccess EvaluateKind(LicenseCheck license, TrialState trial, DateOnly releaseDate)
    {
        ArgumentNullException.ThrowIfNull(license);
        ArgumentNullException.ThrowIfNull(trial);

        // An unknown edition string parses to null and is treated as no Technician licence,
        // falling through to the trial.
        var technicianLicense = license.IsValid
            && Editions.ParseLicenseEdition(license.License!.Edition) is { } edition
            && Editions.Includes(edition, Edition.Technician);

        // Only a licence that covers this build grants Licensed; a newer build falls to the checks
        // below.
        if (technicianLicense && CoversRelease(license.License!, releaseDate))
            return new TechnicianAccess(AccessKind.Licensed, license, trial, releaseDate);
        // A running trial is checked before the updates-ended state, so a trial still unlocks
        // Technician mode on a build past the licence's updates period.
        if (trial.Status == TrialStatus.Active)
            return new TechnicianAccess(AccessKind.Trial, license, trial, releaseDate);
        // A Technician key that no longer covers this release and has no running trial is
        // UpdatesEnded, never TrialEnded.
        if (technicianLicense)
            return new TechnicianAccess(AccessKind.UpdatesEnded, license, trial, releaseDate);
        // With no Technician key, any trial status other than NotStarted counts as ended.
        return trial.Status is TrialStatus.NotStarted
            ? new TechnicianAccess(AccessKind.TrialNotStarted, license, trial, releaseDate)
            : new TechnicianAccess(AccessKind.TrialEnded, license, trial, releaseDate);
    }

    /// <summary>
    /// A copy with no licence and no trial started yet.
    /// </summary>
    public static TechnicianAccess Fresh(DateOnly releaseDate)
        => Evaluate(LicenseCheck.None, TrialState.NotStarted, releaseDate);
}
