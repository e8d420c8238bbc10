using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Tests;

/// <summary>
/// A fresh temp folder with an action log in it for each test, and a tool context over both;
/// removed again when the test ends, so no test leaves files behind or sees another's.
/// </summary>
public abstract class TempFolderTest : IDisposable
{
    protected TempFolderTest()
    {
        Folder = Directory.CreateTempSubdirectory("lv-test-").FullName;
        Log = new ActionLogger(Path.Combine(Folder, "test.log"));
    }

    protected string Folder { get; }

    protected ActionLogger Log { get; }

    /// <summary>What the program hands a tool, with registry backups kept in the test's folder.</summary>
    protected ModuleContext Context(IReadOnlyDictionary<string, string>? options = null) => new()
    {
        Logger = Log,
        PathGuard = new SafePathGuard(Log),
        RegistryBackup = new RegistryBackupService(Log, DateTimeOffset.Now, Path.Combine(Folder, "backups")),
        Options = options ?? new Dictionary<string, string>(),
    };

    public virtual void Dispose()
    {
        Log.Dispose();
        // A file still held open must not fail the test that made it.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// A tool known by id and name only, for code that plans, runs or reports around tools without
/// checking them itself; calling the tool directly is a fault in the test.
/// </summary>
internal sealed class NamedTool(string id, string? name = null) : IToolModule
{
    public string Id => id;
    public string Name => name ?? id;
    public ToolCategory Category => ToolCategory.Cleanup;
    public string Description => Name;
    public RiskLevel RiskLevel => RiskLevel.Low;
    public bool IncludeInTuneUp => true;
    public bool SupportsUndo => false;

    public bool IsAvailable(out string? unavailableReason)
    {
        unavailableReason = null;
        return true;
    }

    public Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("This tool is checked by whatever hosts it in the test.");

    public Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("This tool is run by whatever hosts it in the test.");

    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("This tool has nothing to undo.");
}
