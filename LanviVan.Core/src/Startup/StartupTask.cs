using LanviVan.Core.Platform;

namespace LanviVan.Core.Startup;

/// <summary>
/// One other company's scheduled task that starts with Windows, judged: what it runs, when, as
/// whom, and whether it is kept out of reach.
/// </summary>
public sealed record StartupTask
{
    /// <summary>The full task path, e.g. <c>\Vendor\Updater</c>.</summary>
    public required string Path { get; init; }

    public required string Name { get; init; }

    public bool Enabled { get; init; }

    /// <summary>The command line as the task's action writes it.</summary>
    public string? Command { get; init; }

    /// <summary>The program the action runs, resolved as far as it could be.</summary>
    public required string ImagePath { get; init; }

    /// <summary>The program file is not there.</summary>
    public bool ProgramMissing { get; init; }

    public SignatureInfo Signature { get; init; } = SignatureInfo.Unsigned;

    /// <summary>The account it runs as, in readable words.</summary>
    public string RunAs { get; init; } = "";

    /// <summary>Every trigger of the task, in words.</summary>
    public IReadOnlyList<string> TriggerWords { get; init; } = [];

    /// <summary>When it starts with Windows, for "Runs {WhenText}."</summary>
    public string WhenText { get; init; } = "";

    /// <summary>Set when the task is shown but never offered; the sentence says why.</summary>
    public string? KeptBecause { get; init; }

    public StartupAdvice? Advice { get; init; }
}
