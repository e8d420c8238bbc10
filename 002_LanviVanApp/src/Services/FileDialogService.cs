namespace LanviVan.App.Services;

/// <summary>
/// Abstracts the Windows file picker so view models stay testable.
/// </summary>
public interface IFilePicker
{
    /// <summary>Returns the chosen executable path, or null if cancelled.</summary>
    string PickImage(string title);
}

/// <summary>
/// Like IFilePicker, this keeps the folder dialog out of view models so tests can substitute it.
/// </summary>
public interface IFolderPicker
{
    /// <summary>Returns the chosen folder path, or null if cancelled.</summary>
    string PickFolder(string title);
}
