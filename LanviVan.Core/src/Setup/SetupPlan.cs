using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Setup;

/// <summary>
/// A trial or sponsored app to remove, paired with the installed copy the removal would
/// take away.
/// </summary>
/// <param name="Package">The installed copy, read from the machine.</param>
public sealed record RemovalCandidate(RemovalOffer Offer, PackageFullName Package);

/// <summary>
/// Turns ticked boxes into the commands that would act on them.
/// </summary>
/// <remarks>
/// Installs run through winget and removals through PowerShell's
/// <c>Remove-AppxPackage</c>. Neither kind of change can be undone by this program, so
/// every change is marked as not reversible.
/// </remarks>
public static class SetupPlanBuilder
{
    /// <summary>The changes for the programs the user ticked.</summary>
    /// <remarks>
    /// Ticks are looked up by catalogue entry rather than kept in the order they were
    /// given, so the plan reads and runs in the catalogue's order no matter how the view
    /// keeps its checkboxes. A removal that fails <see cref="Validate"/> produces no change.
    /// </remarks>
    public static IReadOnlyList<PlannedChange> Build(
        IEnumerable<InstallCheck> installs,
        IEnumerable<RemovalCandidate> removals)
    {
        ArgumentNullException.ThrowIfNull(installs);
        ArgumentNullException.ThrowIfNull(removals);

        List<InstallCheck> ticked = installs.ToList();
        List<RemovalCandidate> found = removals.ToList();
        var changes = new List<PlannedChange>();

        foreach (InstallOffer offer in AppCatalog.Installs)
        {
            // A ticked entry is found by id without regard to case, and when the same id is ticked
            // twice only the first tick counts, so one catalogue entry gives at most one install.
            InstallCheck? check = ticked.FirstOrDefault(c => c.Offer.Id.Equals(offer.Id, StringComparison.OrdinalIgnoreCase));
            // Installed is three-valued: null means the check could not tell, and that still plans
            // an install, while only a known true skips it.
            if (check is not null && check.Installed != true)
            {
                changes.Add(InstallChange(offer));
            }
        }

        foreach (RemovalOffer offer in AppCatalog.Removals)
        {
            // Every installed copy of a catalogued family gets its own removal, so two packages of
            // one family give two changes, in the order they were found.
            foreach (RemovalCandidate candidate in found.Where(
                r => r.Offer.FamilyName.Equals(offer.FamilyName, StringComparison.OrdinalIgnoreCase)))
            {
                // A candidate that fails the checks is dropped without a word rather than stopping
                // the whole plan.
                if (Validate(candidate) is null)
                {
                    changes.Add(RemovalChange(candidate));
                }
            }
        }

        return changes;
    }

    /// <summary>The change that installs one program.</summary>
    public static PlannedChange InstallChange(InstallOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);

        string store = offer.Source == InstallSource.MicrosoftStore
            ? " from the Microsoft Store"
            : string.Empty;

        return new PlannedChange
        {
            Kind = ChangeKind.ProcessCommand,
            Description =
                $"Install {offer.Name} ({offer.Publisher}){store}. Installing accepts its license, the same as clicking Accept.",
            Target = "winget " + WingetSetup.InstallArguments(offer),
            Group = offer.Group,
            Subject = offer.Name,
            IsReversible = false,
            Selected = false,
            State = offer,
        };
    }

    /// <summary>The change that removes one app, and why it cannot be put back.</summary>
    /// <remarks>
    /// The risk is <see cref="RiskLevel.High"/> and the run asks a second time, because the
    /// app is gone until it is installed again.
    /// </remarks>
    public static PlannedChange RemovalChange(RemovalCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        RemovalOffer offer = candidate.Offer;

        return new PlannedChange
        {
            Kind = ChangeKind.ProcessCommand,
            Description =
                $"Remove {offer.Name} ({offer.Publisher}) for this account. It can be installed again from the Microsoft Store.",
            Target = "powershell Remove-AppxPackage -Package '" + candidate.Package.FullName?.Replace("'", "''") + "' " +
                     SetupList.RemovalToken(offer.FamilyName),
            Group = "Remove trial and sponsored apps",
            Subject = offer.Name,
            IsReversible = false,
            Selected = false,
            Risk = RiskLevel.High,
            SecondConfirmation = $"Remove {offer.Name} for this account.",
            State = candidate,
        };
    }

    /// <summary>
    /// Why a change would not be safe to run, or <c>null</c> when it would.
    /// </summary>
    /// <remarks>
    /// The family name parsed from the package is the one compared against the catalogue,
    /// not the one taken from the removal offer, so a candidate pointed at a different
    /// family is refused rather than trusted.
    /// </remarks>
    public static string? Validate(RemovalCandidate? candidate)
    {
        if (candidate?.Package is null || candidate.Offer is null)
        {
            return "Its details were incomplete.";
        }

        // The offer's own family name is only used to find the catalogue entry; after that the
        // comparison uses the entry the catalogue returned.
        RemovalOffer? offer = AppCatalog.FindRemoval(candidate.Offer.FamilyName);
        if (offer is null)
        {
            return "It is not on the removal list.";
        }

        PackageFullName parsed = AppxPackages.Parse(candidate.Package.FullName);
        if (parsed is null)
        {
            return "Its package name was not one Windows would give.";
        }

        if (!parsed.FamilyName.Equals(offer.FamilyName, StringComparison.OrdinalIgnoreCase))
        {
            return "Its package belongs to a different app.";
        }

        // Both names are checked against the protected list, so a protected family is refused even
        // if it also appears on the removal list.
        if (AppCatalog.IsProtected(parsed.FamilyName) || AppCatalog.IsProtected(offer.FamilyName))
        {
            return "It is part of Windows and is never removed.";
        }

        return null;
    }

    /// <summary>The command that removes one package.</summary>
    /// <remarks>
    /// On failure the script writes the exception's HRESULT to standard error in
    /// hexadecimal and exits with 2.
    /// </remarks>
    public static string RemoveScript(RemovalCandidate candidate)
    {
        // The script is built only from a candidate that passes Validate, and a failure throws, so
        // an unchecked package never reaches PowerShell.
        string? problem = Validate(candidate);
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(candidate));
        }

        // Stop turns the cmdlet's non-terminating errors into exceptions that catch can see. For
        // example, an HResult of -2147024891 is written as 0x80070005.
        return $"try {{ Remove-AppxPackage -Package '{candidate!.Package.FullName.Replace("'", "''")}' -ErrorAction Stop; exit 0 }}" +
               " catch { [Console]::Error.WriteLine(('0x{0:X8}' -f $_.Exception.HResult)); exit 2 }";
    }

    /// <summary>
    /// The notice a run shows before it goes ahead, or an empty string when there is
    /// nothing for it to tell the user.
    /// </summary>
    public static string NoticeFor(IEnumerable<PlannedChange>? ticked)
    {
        // A null list is treated as empty, and the notice is then an empty string.
        List<PlannedChange> changes = ticked?.ToList() ?? [];
        return Notice(
            removing: changes.Any(c => c.State is RemovalCandidate),
            installing: changes.Any(c => c.State is InstallOffer));
    }

    /// <inheritdoc cref="NoticeFor"/>
    public static string Notice(bool removing, bool installing)
    {
        var parts = new List<string>();

        if (removing)
        {
            parts.Add(
                "Brightfix cannot put a removed app back, and neither can the restore point. To get one " +
                "back, install it again from the Microsoft Store. Anything kept only inside an app, such " +
                "as game progress that is not saved online, goes with it.");
        }

        if (installing)
        {
            parts.Add(
                "Installing accepts each program's license terms for you, the same as clicking Accept in " +
                "its own installer. Only the programs you ticked are installed.");
        }

        // With neither flag set nothing is added, so the join gives an empty string; with both,
        // the removal notice comes before the install notice.
        return string.Join(" ", parts);
    }
}
