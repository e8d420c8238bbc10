using LanviVan.Core.Platform;

namespace LanviVan.App.Services;

/// <summary>
/// The questions, notices and hand-offs to the signed-in person's desktop that view models ask for.
/// </summary>
/// <remarks>
/// Kept as an interface so a view model never needs the window to ask something; the one
/// implementation is <see cref="DialogService"/>, which the main window shows.
/// </remarks>
public interface IDialogService
{
    /// <summary>Shows the question and completes with true when it is answered yes.</summary>
    Task<bool> ConfirmAsync(DialogRequest request);

    /// <summary>Shows a short notice that goes by itself.</summary>
    void Notify(string message, NoticeTone tone = NoticeTone.Info);

    /// <summary>Opens a file with the program Windows has for it.</summary>
    void OpenFile(string path);

    /// <summary>Opens a folder in File Explorer, creating it first when needed.</summary>
    void OpenFolder(string path);

    /// <summary>Opens an https address in the browser.</summary>
    void OpenWebPage(string url);

    /// <summary>Opens one of the allowed Windows Settings pages.</summary>
    void OpenSettingsPage(string uri);

    /// <summary>Starts one of the computer maker's own apps.</summary>
    void OpenMakerApp(MakerApp app);

    /// <summary>Shows a file selected in its folder.</summary>
    void ShowFileInFolder(string filePath);
}
