using System.Globalization;

namespace LanviVan.Core.Licensing;

/// <summary>
/// The plain English for Technician mode and Plus: the card on the Home screen, the block in front of
/// a locked feature, and the note under a licensed one.
///
/// <para>
/// This is the <b>only</b> place these sentences are written, so every screen gives the same
/// answer word for word.
/// </para>
/// </summary>
public static class LicenseWording
{
    /// <summary>The card's title on Home.</summary>
    public const string CardTitle = "Your license";
    /// <summary>The label for the link to get a licence.</summary>
    public const string GetLicenseText = "Get a Technician license";
    /// <summary>The short note for a feature that needs a licence.</summary>
    public const string NeedsLicenseShort = "Needs a Technician license";
    /// <summary>The card's reassurance on a free Home.</summary>
    public const string HomeFreeLine =
        "Everything for fixing your own PC is free, with no time limit, and always will be.";

    /// <summary>Tells a technician how to paste what they were sent.</summary>
    public const string PasteHint =
        "Copy the two license lines from your email: the line that starts with \"Brightfix\" and the long "
        + "line of letters and numbers under it. Copying the whole email works too. Extra spaces or line "
        + "breaks are fine.";

    /// <summary>The Business edition's name.</summary>
    public const string BusinessTitle = "Brightfix Business";

    /// <summary>The button that claims the Founders year.</summary>
    public const string FoundersClaimText = "Claim my free Plus year";

    /// <summary>The Plus edition's name.</summary>
    public const string PlusTitle = "Brightfix Plus";

    /// <summary>The link to read about Plus.</summary>
    public const string LearnAboutPlusText = "Learn about Plus";

    /// <summary>What Plus has unlocked.</summary>
    public const string PlusUnlockedLine =
        "Autopilot, Watchdog alerts and Startup Time History are unlocked. Everything for fixing your PC "
        + "by hand stays free for everyone.";

    /// <summary>What Plus does.</summary>
    public const string PlusWhatItDoes =
        "Plus looks after this PC for you. Autopilot does the same safe tidy up as Tune Up once a week, "
        + "with a restore point first, and everything it does is listed in History and undo. Watchdog "
        + "tells you when something changes that is worth a look. Startup Time History keeps a record of "
        + "every startup and tells you if startup becomes clearly slower. Fixing things yourself is always free.";

    /// <summary>The Plus line on a free Home.</summary>
    public const string PlusHomeLine =
        "Brightfix Plus can do the safe tidy up for you every week and tell you when something changes. "
        + "Everything else stays free.";

    /// <summary>The hint under Tune Up.</summary>
    public const string PlusTuneUpHint = "Want this done automatically every week? Brightfix Plus can do it.";

    /// <summary>Shown when this PC's clock runs behind the last time the app ran.</summary>
    public const string ClockNote =
        "This PC's clock looks earlier than the last time Brightfix ran, so the trial counts from that "
        + "later time. Check the date and time in Windows Settings.";

    /// <summary>
    /// <paramref name="date"/> as a person reads it on this computer's own calendar, e.g.
    /// "13 November 2026".
    /// </summary>
    public static string Date(DateOnly date)
        => date.ToString("d MMMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>
    /// Singular only for exactly 1; zero and negative counts read as "0 days" and "-1 days".
    /// </summary>
    private static string Days(int days)
        => days == 1 ? "1 day" : days + " days";

    /// <summary>
    /// The card's own words for the mode it is showing, so the Licence screen can
    /// <i>say</i> which it means and never ride on a colour alone.
    /// </summary>
    public static string EditionTitle(TechnicianAccess access)
    {
        // A Technician licence wins over Plus and the trial here, so a Technician or Business key
        // never shows as a Plus title.
        if (access.Kind == AccessKind.Licensed)
            return access.LicenseEdition == Edition.Business ? BusinessTitle : "Brightfix Technician";
        // Plus comes before the trial, so a Plus licence during a running trial is titled as Plus;
        // the trial still shows in the note.
        if (access.Plus == PlusAccess.Licensed)
            return PlusTitle;
        if (access.Plus == PlusAccess.Founders)
            return "Brightfix Plus, Founders year";
        if (access.Kind == AccessKind.Trial)
            return "Technician trial";
        // A Technician licence whose updates ended is checked before Plus updates ended, since a
        // Technician key also includes Plus and would otherwise read as Plus.
        if (access.Kind == AccessKind.UpdatesEnded)
            return "Brightfix Technician, updates ended";
        if (access.Plus == PlusAccess.UpdatesEnded)
            return "Brightfix Plus, updates ended";
        return "Brightfix Home (free)";
    }

    /// <summary>
    /// The card's status sentence: the Plus line where Plus applies outside a Technician licence,
    /// otherwise the Technician line.
    /// </summary>
    public static string EditionNote(TechnicianAccess access)
    {
        // Plus speaks for the card only outside a Technician licence; a Licensed kind always falls
        // through to the Technician line, which already says Plus is included.
        if (access.Kind != AccessKind.Licensed && access.Plus != PlusAccess.None)
        {
            // The default arm is PlusAccess.UpdatesEnded, which Plus only returns when a valid key
            // exists, so ValidLicense is not null there.
            var plusLine = access.Plus switch
            {
                PlusAccess.Licensed => PlusUnlockedLine,
                PlusAccess.Founders => FoundersLine(access.Founders) ?? PlusUnlockedLine,
                _ => PlusUpdatesEnded(access.ValidLicense!.UpdatesUntil),
            };
            // A running trial is added after the Plus line so a Plus user still sees how much
            // Technician trial is left.
            return access.Kind == AccessKind.Trial ? plusLine + " " + TrialLine(access.Trial) : plusLine;
        }

        // Reached when Technician mode is licensed or when Plus is None, so the Technician wording
        // alone describes the state.
        return TechnicianEditionNote(access);
    }

    private static string TechnicianEditionNote(TechnicianAccess access)
        => access.Kind switch
        {
            AccessKind.Licensed => access.LicenseEdition == Edition.Business
                ? BusinessLine(access.ValidLicense!)
                : "Technician mode is unlocked. Use it on as many PCs as you work on. It includes Brightfix Plus.",
            AccessKind.Trial => TrialLine(access.Trial),
            AccessKind.TrialNotStarted =>
                HomeFreeLine + " Technician mode, for repair shops, can be tried free for 14 days.",
            AccessKind.TrialEnded => TrialEndedLine(access.Trial) + " " + HomeFreeLine,
            AccessKind.UpdatesEnded => UpdatesEnded(access.ValidLicense!.UpdatesUntil),
            _ => HomeFreeLine,
        };

    /// <summary>
    /// The trial's own transparency line, shown only while it runs: how much is left and when
    /// it ends.
    /// </summary>
    public static string TrialLine(TrialState trial)
        => trial.EndsOn is { } ends
            ? $"Technician mode trial: {Days(trial.DaysLeft)} left, until {Date(ends)}."
            : "Technician mode trial: " + Days(trial.DaysLeft) + " left.";

    /// <summary>
    /// Said once the trial has ended: the date when its time ran out, or that it was already
    /// used on this PC.
    /// </summary>
    public static string TrialEndedLine(TrialState trial)
        => trial.EndReason switch
        {
            TrialEndReason.TimeUp when trial.EndsOn is { } on => "Your Technician trial ended on " + Date(on) + ".",
            TrialEndReason.AlreadyUsedHere or TrialEndReason.InstallationHint
                => "The Technician trial has already been used on this PC.",
            _ => "Your Technician trial has ended.",
        };

    /// <summary>
    /// The "updates period ended" card. It names both routes and keeps everything outside
    /// Technician mode working.
    /// </summary>
    public static string UpdatesEnded(DateOnly updatesUntil)
        => $"Your updates period ended on {Date(updatesUntil)}. Renew to use Technician mode in this version, "
            + $"or keep using a Brightfix version released on or before {Date(updatesUntil)}. "
            + "Everything outside Technician mode keeps working.";

    /// <summary>The licence's dates: the yearly plan's renewal, or the end of its updates period.</summary>
    public static string UpdatesUntilLine(LicenseInfo license)
        => license.Expires is { } expires
            ? "Yearly plan, renews by " + Date(expires)
            : "Updates until " + Date(license.UpdatesUntil);

    /// <summary>The Business licence's line, with its seat count.</summary>
    public static string BusinessLine(LicenseInfo license)
        => $"Technician mode is unlocked for your shop, for up to {license.Seats} technician "
            + $"{(license.Seats == 1 ? "PC" : "PCs")}. It includes Brightfix Plus.";

    /// <summary>The reminder before a yearly plan ends; null when it is not ending soon.</summary>
    public static string? PlanEndingSoon(TechnicianAccess access, DateOnly today)
    {
        // Null also when there is no valid key or no yearly expiry, so perpetual licences never
        // get this reminder.
        if (access.PlanEndingSoon(today) is not { } ends)
            return null;

        // A Plus plan keeps only the Plus features; Technician and Business plans keep both, since
        // they include Plus.
        var kept = access.LicenseEdition == Edition.Plus ? "Autopilot and Watchdog" : "Technician mode and Plus";
        return $"Your yearly plan ends on {Date(ends)}. Renew to keep {kept}. "
            + "Everything for fixing your PC by hand stays free.";
    }

    /// <summary>The Founders year's line by its state; null when there is nothing to say.</summary>
    public static string? FoundersLine(FoundersState founders)
        => founders.Status switch
        {
            FoundersStatus.Available => founders.ClaimBy is { } claimBy
                ? "Thank you for being one of the first. You can claim a free year of Brightfix Plus until "
                    + Date(claimBy) + ". It is never charged and does not renew. Autopilot and Watchdog stay "
                    + "off until you turn them on."
                : "Thank you for being one of the first. You can claim a free year of Brightfix Plus. "
                    + "It is never charged and does not renew.",
            FoundersStatus.Active when founders.EndsOn is { } ends
                => "Your free Founders year of Plus runs until " + Date(ends)
                    + ". It is never charged and does not renew.",
            FoundersStatus.Ended when founders.EndsOn is { } ended
                => "Your free Founders year of Plus ended on " + Date(ended)
                    + ". Everything for fixing your PC by hand stays free.",
            _ => null,
        };

    /// <summary>The reminder in the Founders year's last 30 days; null otherwise.</summary>
    public static string? FoundersEndingSoon(FoundersState founders)
    {
        // The reminder needs an active year with a known end, and only covers its last 30 days; 31
        // days left gives null.
        if (!founders.IsActive || founders.EndsOn is not { } ends || founders.DaysLeft > 30)
            return null;

        // In the last week the count of days is added, e.g. 5 days left reads "in 5 days, on" the
        // date.
        var endsText = founders.DaysLeft <= 7
            ? "in " + Days(founders.DaysLeft) + ", on " + Date(ends)
            : "on " + Date(ends);
        // The wording promises that the startup record stays readable after the year ends.
        return "Your free Plus year ends " + endsText + ". After that Autopilot, Watchdog and Startup Time "
            + "History stop, your startup record stays readable, and you can get Plus on shop.example. "
            + "Nothing is charged unless you choose a plan.";
    }

    /// <summary>The Plus reading of an ended updates period.</summary>
    public static string PlusUpdatesEnded(DateOnly updatesUntil)
        => $"Your updates period ended on {Date(updatesUntil)}. Renew to use Autopilot and Watchdog in this version, "
            + $"or keep using a Brightfix version released on or before {Date(updatesUntil)}. "
            + "Everything else keeps working.";

    /// <summary>
    /// What a locked Plus feature says about how to unlock it. Null when Plus runs.
    /// </summary>
    public static string? PlusLockedNote(TechnicianAccess access)
        => access.Plus switch
        {
            PlusAccess.Licensed or PlusAccess.Founders => null,
            PlusAccess.UpdatesEnded => PlusUpdatesEnded(access.ValidLicense!.UpdatesUntil),
            _ => access.Founders.CanClaim
                ? "Claim your free Founders year of Plus in Your license to turn on Autopilot and Watchdog."
                : "Autopilot and Watchdog need a Plus, Technician or Business license. "
                    + "The Technician trial does not include them.",
        };

    /// <summary>
    /// The settings card's note for Technician mode. <paramref name="hasTechnicianRecords"/> adds
    /// that existing jobs stay readable.
    /// </summary>
    public static string TechnicianModeNote(TechnicianAccess access, bool hasTechnicianRecords)
        => access.Kind switch
        {
            AccessKind.Licensed => "Included in your Technician license.",
            AccessKind.Trial => TrialLine(access.Trial),
            AccessKind.TrialNotStarted => "Turning it on starts a free 14 day trial. Nothing else in Brightfix changes.",
            _ when hasTechnicianRecords => "Needs a Technician license. Your jobs stay here to read and export.",
            _ => "Needs a Technician license.",
        };

    /// <summary>The title of the block in front of a locked feature.</summary>
    public static string LockedTitle(TechnicianAccess access)
        => access.Kind switch
        {
            AccessKind.TrialNotStarted => "Try Technician mode free for 14 days",
            AccessKind.UpdatesEnded => "Your updates period has ended",
            _ => "Your Technician trial has ended",
        };

    /// <summary>The body of the block in front of a locked feature.</summary>
    public static string NeedsLicenseNote(TechnicianAccess access)
        => access.Kind switch
        {
            AccessKind.TrialNotStarted =>
                "Start the free 14 day trial to use new jobs, procedures and the Technician tools. "
                + "No card or sign up needed.",
            AccessKind.UpdatesEnded => UpdatesEnded(access.ValidLicense!.UpdatesUntil),
            _ => "New jobs, procedures and the Technician tools need a Technician license. Your existing jobs "
                + "stay here to read, report on and export. Everything outside Technician mode stays free.",
        };

    /// <summary>The answer to a pasted licence.</summary>
    public static string CheckResult(LicenseCheck check)
        => check.Status switch
        {
            LicenseStatus.Valid => "License added. Thank you.",
            LicenseStatus.Empty => "Paste the whole license, including its first line.",
            LicenseStatus.Malformed =>
                "That does not look like a whole Brightfix license. Paste everything you were sent, including the first line.",
            LicenseStatus.NoKeyInThisBuild =>
                "This copy of Brightfix cannot check licenses yet. Please get the latest version.",
            LicenseStatus.WrongKey => "This license was not issued for Brightfix, so it cannot be used here.",
            LicenseStatus.Tampered =>
                "This license has been changed since it was issued, so it cannot be used. Paste the original again.",
            LicenseStatus.UnsupportedVersion => "This license needs a newer version of Brightfix.",
            LicenseStatus.WrongEdition =>
                "This license is for an edition this version of Brightfix does not know. Please get the latest version.",
            LicenseStatus.Expired => check.License?.Expires is { } ended
                ? "This plan ended on " + Date(ended) + ". Renew on shop.example to turn it back on. "
                    + "Everything for fixing your PC by hand stays free."
                : "This license has ended.",
            _ => "This license could not be checked.",
        };

    /// <summary>The problem with a saved licence; null when there is none to report.</summary>
    public static string? SavedLicenseProblem(LicenseCheck check)
        => check.Status switch
        {
            LicenseStatus.Valid or LicenseStatus.Empty => null,
            LicenseStatus.Expired => CheckResult(check),
            _ => "The saved license cannot be used. " + CheckResult(check),
        };

    /// <summary>
    /// The link to get or renew a licence: a renewal for the edition of an ended plan, otherwise
    /// the Technician page.
    /// </summary>
    public static (string Label, string Url) GetLicenseLink(TechnicianAccess access)
    {
        // access.License is read below, so a null access is refused up front.
        ArgumentNullException.ThrowIfNull(access);

        // Renewal wording is offered only for an expired key whose edition is known; an unknown
        // edition falls back to the plain Technician link.
        if (access.License.Status == LicenseStatus.Expired && access.License.License is { } ended
                && Editions.ParseLicenseEdition(ended.Edition) is { } edition)
        {
            // Business renews on the Technician page's pricing section; any other known edition
            // renews as Technician.
            return edition switch
            {
                Edition.Plus => ("Renew Brightfix Plus", "https://shop.example/plus"),
                Edition.Business => ("Renew Brightfix Business", "https://shop.example/technician#pricing"),
                _ => ("Renew your Technician license", "https://shop.example/technician"),
            };
        }

        // Valid, missing and other failed licences all get the same get-a-licence link.
        return (GetLicenseText, "https://shop.example/technician");
    }

    /// <summary>Who the licence is for: the name, and the e-mail when there is one.</summary>
    public static string Licensee(LicenseInfo license)
        => string.IsNullOrWhiteSpace(license.Email)
            ? license.Name
            : license.Name + ", " + license.Email;
}
