using LanviVan.App.ViewModels;

namespace LanviVan.App.Services;

/// <summary>
/// One notice in the corner of the window, as <see cref="DialogService.Notify"/> shows it.
/// </summary>
public sealed class ToastViewModel : ObservableObject
{
    private bool _isHovered;

    public ToastViewModel(string message, NoticeTone tone, Action close)
    {
        Message = message;
        NoticeTone = tone;
        CloseCommand = new RelayCommand(_ => close());
    }

    /// <summary>What the notice says.</summary>
    public string Message { get; }

    /// <summary>The tone it was raised with.</summary>
    public NoticeTone NoticeTone { get; }

    /// <summary>The tone as the styles name it.</summary>
    public string Tone => NoticeTone switch
    {
        NoticeTone.Good => "Good",
        NoticeTone.Warning => "Warning",
        _ => "Info",
    };

    /// <summary>The symbol shown beside the message.</summary>
    public string IconKey => NoticeTone switch
    {
        NoticeTone.Good => "Icon.Ok",
        NoticeTone.Warning => "Icon.Warning",
        _ => "Icon.Info",
    };

    /// <summary>
    /// A warning stays until it is closed, because it says something went wrong and may be
    /// longer than seven seconds' reading; good news and information go by themselves.
    /// </summary>
    public bool StaysOpen => NoticeTone == NoticeTone.Warning;

    /// <summary>True while the pointer is over the notice, so it is not taken away while being read.</summary>
    public bool IsHovered
    {
        get => _isHovered;
        set => SetProperty(ref _isHovered, value);
    }

    /// <summary>Takes the notice away.</summary>
    public RelayCommand CloseCommand { get; }
}
