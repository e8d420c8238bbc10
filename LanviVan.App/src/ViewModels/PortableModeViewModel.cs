using System;
using System.Diagnostics.CodeAnalysis;
using LanviVan.App.Services;
using LanviVan.Core.Logging;
using LanviVan.Core.Portable;

namespace LanviVan.App.ViewModels;

/// <summary>
/// What this copy of Brightfix is doing with its data, and where it keeps it, in the words
/// <see cref="PortableModeWording"/> gives for the <see cref="DataRootInfo"/> it was built from.
/// </summary>
public sealed class PortableModeViewModel : ObservableObject
{
    private readonly DataRootInfo _info;

    public PortableModeViewModel(DataRootInfo info, IDialogService dialogs)
    {
        _info = info;

        // DataFolder is read when the command runs, not when it is built, so the folder opened
        // always matches the text shown.
        OpenDataFolderCommand = new RelayCommand(_ => dialogs.OpenFolder(DataFolder));
    }

    /// <summary>A copy off a USB stick, in any of its modes.</summary>
    public bool IsPortable => _info.IsPortable;

    /// <summary>
    /// The same word in every portable mode; what differs between modes goes in the tooltip.
    /// </summary>
    public string BadgeText => "Portable";

    public string BadgeToolTip => PortableModeWording.BadgeToolTip(_info);

    public string Title => PortableModeWording.Title(_info);

    public string Note => PortableModeWording.Note(_info);

    public string DataFolder => PortableModeWording.DataFolder(_info);

    /// <summary>
    /// The sentence explaining the copy the user is actually running, or null in the plain in-account mode,
    /// which has nothing to warn about.
    /// </summary>
    public string? Notice => _info.Mode == DataRootMode.PlainInAccount ? null : _info.Notice;

    /// <summary>
    /// False both in the plain in-account mode and when the recorded notice is empty or whitespace.
    /// </summary>
    public bool HasNotice => !string.IsNullOrWhiteSpace(Notice);

    /// <summary>
    /// The technical details of this copy as one copyable block, a line each.
    /// </summary>
    [SuppressMessage("Globalization", "CA1303")]
    public string TechnicalDetails => string.Join(Environment.NewLine, PortableModeWording.TechnicalDetails(_info));

    /// <summary>
    /// Has no can-execute test, so it is offered whether or not the copy is portable.
    /// </summary>
    public RelayCommand OpenDataFolderCommand { get; }
}
