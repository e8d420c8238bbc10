using LanviVan.Core.Abstractions;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Procedures;

/// <summary>
///     What happened to one step of an explicitly requested repair.
///     Changing something is not the point of this record. Telling the whole truth is.
///     "Nothing needed changing" and "I stopped because I thought the machine had changed" are different
///     results, and they read differently in the report.
/// </summary>
public sealed record ProcedureStepOutcome
{
    /// <summary>Position in the repair, starting at 1.</summary>
    public required int Number { get; init; }

    /// <summary>The module's identifier.</summary>
    public required string ModuleId { get; init; }

    /// <summary>The module's name, as shown.</summary>
    public required string Name { get; init; }

    /// <summary>Where the repair stopped, if it did.</summary>
    public required StepRunStatus Status { get; init; }

    /// <summary>One line, for the report and the log.</summary>
    public required string Summary { get; init; }

    /// <summary>What was found and changed, when the step ran.</summary>
    public ExecutionResult? Result { get; init; }

    /// <summary>What the module found, kept for the report.</summary>
    public AnalysisResult? Analysis { get; init; }

    /// <summary>The restore point taken before a state-changing step, or <c>null</c> for a dry run.</summary>
    public RestorePointResult? RestorePoint { get; init; }

    /// <summary>Whether the machine type refused the change before the module ran.</summary>
    public bool BlockedBySafety { get; init; }

    /// <summary>Where the original values of anything this changed were written, when something changed.</summary>
    public string? UndoFile { get; init; }

    /// <summary>How many of the values recorded from a preview were already gone when the repair ran.</summary>
    public int Gone { get; init; }

    /// <summary>
    ///     How many of the values recorded from a preview had moved to something else since — another program
    ///     changed them in between. This repair leaves those alone and writes over none of them.
    /// </summary>
    public int ChangedSinceAgreed { get; init; }

    /// <summary>
    ///     How many settings this repair did not take because they appeared after the preview was written —
    ///     another program made them in between, on a step that would turn them off. A key new since the
    ///     preview is just as unagreed-to as one that moved, so this repair turns none of them off.
    /// </summary>
    public int NewLeftAlone { get; init; }

    /// <summary>Whether the step ran to the end. A clean no-op still finished.</summary>
    public bool Finished =>
        Status is StepRunStatus.Completed or StepRunStatus.StoppedEarly or StepRunStatus.StoppedByUser
            or StepRunStatus.Refused;
}

/// <summary>
///     The result of an explicitly requested repair.
///     This describes what happened, step by step, without anyone having to parse a string to find out what ran.
/// </summary>
public sealed record ProcedureOutcome
{
    /// <summary>The procedure that was run.</summary>
    public required Procedure Procedure { get; init; }

    /// <summary>What happened to each step, in order.</summary>
    public required IReadOnlyList<ProcedureStepOutcome> Steps { get; init; }

    /// <summary>One line, for the log and the status bar.</summary>
    public required string Summary { get; init; }

    /// <summary>The safety point taken before the first state-changing step, or <c>null</c> for a dry run.</summary>
    public RestorePointResult? RestorePoint { get; init; }

    /// <summary>
    ///     True when a step stopped on its own — a collecting step had nothing to offer. A clean stop that
    ///     ran to the end is not this.
    /// </summary>
    public bool StoppedEarly { get; init; }

    /// <summary>
    ///     True when the person backed the repair out at a preview.
    /// </summary>
    public bool StoppedByUser { get; init; }

    /// <summary>Whether the machine type refused the repair before the first step ran.</summary>
    public bool Refused { get; init; }

    /// <summary>Why it stopped, for display.</summary>
    public string? StopReason { get; init; }

    /// <summary>How many individual changes the whole repair applied.</summary>
    public int ChangesApplied => Steps.Sum(s => s.Result?.ChangesApplied ?? 0);

    /// <summary>The number of bytes reclaimed by the whole repair.</summary>
    public long BytesReclaimed => Steps.Sum(s => s.Result?.BytesReclaimed ?? 0);

    /// <summary>True if a step that was not blocked by safety came back with a result.</summary>
    public bool ChangedSomething => Steps.Any(s => s.Result is not null && !s.BlockedBySafety);

    /// <summary>True only if nothing was refused, nothing stopped early, and every step finished.</summary>
    public bool Succeeded => !Refused && !StoppedEarly && Steps.All(s => s.Finished);
}
