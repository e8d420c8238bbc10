using System.Globalization;
using LanviVan.Core.Logging;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Abstractions;

/// <summary>What a tool is handed for one check, run or undo: the log, the path guard, the registry backup and options.</summary>
public sealed class ModuleContext
{
    public required ActionLogger Logger { get; init; }

    public required SafePathGuard PathGuard { get; init; }

    public required RegistryBackupService RegistryBackup { get; init; }

    public IProgress<ToolProgress> Progress { get; init; } = new Progress<ToolProgress>();

    /// <summary>A restore point was made, or counted as made, earlier in this session.</summary>
    public bool RestorePointCreated { get; init; }

    public IReadOnlyDictionary<string, string> Options { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reports progress; percent is 0 to 100, null for a message with no figure.</summary>
    public void Report(string moduleId, string message, double? percent = null, string? currentItem = null) =>
        Progress.Report(new ToolProgress
        {
            ModuleId = moduleId,
            Message = message,
            PercentComplete = percent,
            CurrentItem = currentItem
        });

    public int GetInt(string key, int defaultValue) =>
        Options.TryGetValue(key, out var text)
        && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;

    public bool GetBool(string key, bool defaultValue) =>
        Options.TryGetValue(key, out var text) && bool.TryParse(text, out var value) ? value : defaultValue;
}

/// <summary>The options a run is given when the user answered a tool's careful question.</summary>
public static class ModuleOptions
{
    private const string CarefulConfirmed = "careful-confirmed";

    public static IReadOnlyDictionary<string, string> Confirmed { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [CarefulConfirmed] = "true" };

    public static bool IsCarefulConfirmed(ModuleContext context) =>
        context.GetBool(CarefulConfirmed, defaultValue: false);
}

/// <summary>One progress report of a tool.</summary>
public sealed record ToolProgress
{
    public string ModuleId { get; init; } = "";

    public string Message { get; init; } = "";

    /// <summary>0 to 100; null when there is no figure.</summary>
    public double? PercentComplete { get; init; }

    public string? CurrentItem { get; init; }

    public ProgressStage Stage { get; init; }

    /// <summary>When the report was made; estimates are timed from it.</summary>
    public DateTimeOffset At { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// Wraps <paramref name="progress"/> so reports that name no stage carry <paramref name="stage"/>.
    /// Reports pass straight through, in order; null when there is no progress to wrap.
    /// </summary>
    public static IProgress<ToolProgress>? Staged(IProgress<ToolProgress>? progress, ProgressStage stage) =>
        progress is null
            ? null
            : new InlineProgress<ToolProgress>(p =>
                progress.Report(p.Stage == ProgressStage.None ? p with { Stage = stage } : p));
}
