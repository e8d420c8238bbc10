using System.Threading.Tasks;

namespace LanviVan.App.ViewModels;

/// <summary>Runs a module's check, apply and undo steps.</summary>
public interface IModuleRunner
{
    Task AnalyzeAsync(ModuleViewModel module);

    Task ExecuteAsync(ModuleViewModel module);

    Task UndoAsync(ModuleViewModel module);

    /// <summary>
    /// Callers can read this to avoid starting a second step while one is still running.
    /// </summary>
    bool IsBusy { get; }

    void OpenLink(string link);
}
