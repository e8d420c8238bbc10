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

/// <summary>
/// The Windows open-file and choose-folder boxes, owned by the main window so they stay in front
/// of it. Both return null when the box is closed without a choice.
/// </summary>
public sealed class FileDialogService : IFilePicker, IFolderPicker
{
    /// <summary>Asks for a PNG or JPEG picture, such as the shop's logo.</summary>
    public string? PickImage(string title)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = title,
            // The report can only show the two kinds the shop logo is stored as.
            Filter = "Pictures (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            CheckFileExists = true,
            Multiselect = false,
        };

        return Show(dialog) ? dialog.FileName : null;
    }

    /// <summary>Asks for one folder.</summary>
    public string? PickFolder(string title)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = title,
            Multiselect = false,
        };

        return Show(dialog) ? dialog.FolderName : null;
    }

    /// <summary>Shows the box over the main window when there is one, so it cannot open behind it.</summary>
    private static bool Show(Microsoft.Win32.CommonDialog dialog) =>
        (System.Windows.Application.Current?.MainWindow is { } owner ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true;
}
