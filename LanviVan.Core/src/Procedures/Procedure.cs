using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json.Serialization;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Procedures;

// ---------------------------------------------------------------------------
// A procedure is the saved, named, editable form of a checklist.
// ---------------------------------------------------------------------------

/// <summary>
/// One step of a procedure: a module from the catalogue, and how much of what
/// it proposes the step is allowed to do.
/// </summary>
public sealed record ProcedureStep
{
    /// <summary>
    /// The module, by its id from the tuning catalogue.
    /// </summary>
    public required string ModuleId { get; init; }

    /// <summary>
    /// How the step's research is chosen, and which changes are used.
    /// </summary>
    public ChangeSelection Selection { get; init; } = ChangeSelection.AllSuggested;

    /// <summary>
    /// The changes to use, named by ChangeIdentity.
    /// </summary>
    public IReadOnlyList<string> Match { get; init; } = [];

    /// <summary>
    /// The kind the changes are searched under, when it is not plain Change.
    /// Null means Change.
    /// </summary>
    public ChangeKind? MatchKind { get; init; }

    /// <summary>
    /// Whether a step that is itself harmful may be carried out.
    /// </summary>
    public bool IncludeHighRisk { get; init; }

    /// <summary>
    /// What carrying this step out does when it fails, or tries to.
    /// </summary>
    public StepFailure OnFailure { get; init; }
}

/// <summary>
/// A named, editable whole checklist: the steps and which changes of each are
/// wanted. The software's own are built in; a procedure a user saved is theirs to
/// edit.
/// </summary>
/// <remarks>
/// <para>
/// It is JSON: a format number, a name, a short line about it, and the steps in the
/// order they take.
/// </para>
///
/// <para>
/// <b>IsBuiltIn is not part of the file</b>. A file that said for itself that it was
/// built in would let any procedure claim it was.
/// </para>
/// </remarks>
public sealed record Procedure
{
    /// <summary>
    /// The layout of a procedure file.
    /// </summary>
    public const int CurrentFormat = 1;

    /// <summary>the layout version (CurrentFormat)</summary>
    public int Format { get; init; } = CurrentFormat;

    /// <summary>
    /// A stable handle for the procedure.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>the name it is shown under</summary>
    public required string Name { get; init; }

    /// <summary>a line about what it is for</summary>
    public string Description { get; init; } = "";

    /// <summary>the steps, in the order they take</summary>
    public IReadOnlyList<ProcedureStep> Steps { get; init; } = [];

    /// <summary>
    /// <b>True for one of the checklists the software ships with.</b>
    ///
    /// <para>
    /// It is decided by where the procedure was read from, not by anything in the file.
    /// </para>
    /// </summary>
    [JsonIgnore]
    public bool IsBuiltIn { get; init; }
}
