using LanviVan.Core.Abstractions;
using LanviVan.Core.Procedures;

namespace LanviVan.Core.Setup;

/// <summary>
/// Saves the set-up tool's ticked installs and removals as a procedure, so a technician can run
/// the same set-up on the next computer.
/// </summary>
public static class SetupList
{
    /// <summary>The tool the saved procedure runs.</summary>
    internal const string ModuleId = "new-pc-setup";

    /// <summary>The start of every saved setup list's id.</summary>
    internal const string IdPrefix = "setup-list-";

    /// <summary>
    /// The tail of a removal's command line naming the package family. The full name before it
    /// differs between computers (version, architecture); the family says which app it is.
    /// </summary>
    public static string RemovalToken(string familyName) => "# family " + familyName;

    /// <summary>
    /// A procedure with one step that ticks, on whichever computer it runs, the same programs to
    /// install and the same apps to remove.
    /// </summary>
    /// <remarks>
    /// Changes are matched by their description, which names the program and its publisher and
    /// is the same on every computer, rather than by their command line, which carries this
    /// computer's package version. Removals are high risk, so the step is allowed them only when
    /// one was ticked; each still asks again when it runs.
    /// </remarks>
    public static Procedure ToProcedure(string name, IReadOnlyCollection<PlannedChange> ticked)
    {
        ArgumentNullException.ThrowIfNull(ticked);

        var ours = ticked.Where(c => c.State is InstallOffer or RemovalCandidate).ToList();
        var installs = ours.Count(c => c.State is InstallOffer);
        var removals = ours.Count(c => c.State is RemovalCandidate);

        var parts = new List<string>();
        if (installs > 0)
        {
            parts.Add("installs " + Platform.Words.Count(installs, "program", "programs"));
        }
        if (removals > 0)
        {
            parts.Add("removes " + Platform.Words.Count(removals, "app", "apps"));
        }

        return new Procedure
        {
            Id = IdPrefix + Guid.NewGuid().ToString("N"),
            Name = string.IsNullOrWhiteSpace(name) ? "Set up apps" : name.Trim(),
            Description = parts.Count == 0
                ? "Set Up Apps, with nothing ticked."
                : "Set Up Apps: " + string.Join(" and ", parts) + ".",
            Steps =
            [
                new ProcedureStep
                {
                    ModuleId = ModuleId,
                    Selection = ChangeSelection.Matching,
                    MatchKind = ChangeKind.ProcessCommand,
                    Match = ours.Select(c => c.Description).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    IncludeHighRisk = removals > 0,
                },
            ],
        };
    }
}
