/*
 * Builds the text keys for step history and undo lookups by putting a stage prefix before a module
 * id, for example "execute:" plus the id.
 */
namespace LanviVan.Core.Progress;

/// <summary>Stable names for history entries and undo lookups, built in exactly one place.</summary>
public static class PhaseKeys
{
    public const string RestorePoint = "restore-point";

    public static string Analyze(string moduleId) => "analyze:" + moduleId;
    public static string Execute(string moduleId) => "execute:" + moduleId;
    public static string Undo(string moduleId) => "undo:" + moduleId;

    /// <summary>
    /// The restore-point stage ignores moduleId and gets one shared key; any stage not listed gives
    /// null.
    /// </summary>
    public static string? For(Abstractions.ProgressStage stage, string moduleId) => stage switch
    {
        Abstractions.ProgressStage.Analyze => Analyze(moduleId),
        Abstractions.ProgressStage.Execute => Execute(moduleId),
        Abstractions.ProgressStage.Undo => Undo(moduleId),
        Abstractions.ProgressStage.RestorePoint => RestorePoint,
        _ => null,
    };
}
