namespace LanviVan.Core;

/// <summary>How asking Windows for a restore point ended. The second names are the App's words for the same outcomes.</summary>
public enum RestorePointOutcome
{
    Created,
    SuppressedByFrequencyLimit,
    ProtectionDisabled,
    NotSupportedOnThisEdition,
    TemporarilyUnavailable,
    FailedUnexpectedError,
    Available = Created,
    SystemProtectionOff = ProtectionDisabled,
    NoSystemRestore = NotSupportedOnThisEdition,
    NotSupported = NotSupportedOnThisEdition,
}

/// <summary>The outcome of a restore point request, with the words to show.</summary>
public sealed record RestorePointResult(
    RestorePointOutcome Outcome,
    string Message,
    long? SequenceNumber = null,
    string? Detail = null,
    string? Description = null)
{
    /// <summary>A new restore point was made.</summary>
    public bool IsSuccess => Outcome == RestorePointOutcome.Created;
}
