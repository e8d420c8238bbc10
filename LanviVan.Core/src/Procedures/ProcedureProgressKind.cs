namespace LanviVan.Core.Procedures;

/// <summary>What a <see cref="ProcedureProgress"/> report is about.</summary>
public enum ProcedureProgressKind
{
    /// <summary>A step's module is being checked while the plan is made.</summary>
    Checking,

    /// <summary>A step started running.</summary>
    StepStarted,

    /// <summary>A step finished; the report carries its outcome.</summary>
    StepFinished,
}
