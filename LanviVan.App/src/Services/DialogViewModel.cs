using LanviVan.App.ViewModels;

namespace LanviVan.App.Services;

/// <summary>
/// What a question looks like while it is on screen, with its buttons.
/// </summary>
/// <remarks>
/// The answer is taken once. A second button press after the first does
/// nothing.
/// </remarks>
public sealed class DialogViewModel : ObservableObject {
    /// <summary>
    /// Called at most once, guarded by _closed, so the owner's completion is never set twice.
    /// </summary>
    private readonly Action<bool> _close;
    private bool _closed;
    private bool _isTicked;

    /// <param name="request">The question to show.</param>
    /// <param name="close">Receives the answer when a button is pressed.</param>
    public DialogViewModel(DialogRequest request, Action<bool> close) {
        Request = request;
        _close = close;
        ConfirmCommand = new RelayCommand(_ => Finish(true), _ => CanConfirm);
        // The back-out command is disabled when there is no cancel text, so such a question can
        // only be answered yes.
        CancelCommand = new RelayCommand(_ => Finish(false), _ => HasCancel);
    }

    /// <summary>The question being shown.</summary>
    public DialogRequest Request { get; }

    /// <summary>The headline of the question.</summary>
    public string Title => Request.Title;

    /// <summary>The body, one entry per paragraph.</summary>
    public IReadOnlyList<string> Paragraphs => Request.Paragraphs;

    /// <summary>
    /// The body as one string, for the window name.
    /// </summary>
    public string Description => string.Join(" ", Request.Paragraphs);

    /// <summary>The items to list, empty when there are none.</summary>
    public IReadOnlyList<DialogItem> Items => Request.Items;

    /// <summary>True when there is at least one item to list.</summary>
    public bool HasItems => Request.Items.Count > 0;

    /// <summary>The label of the button that answers yes.</summary>
    public string ConfirmText => Request.ConfirmText;

    /// <summary>
    /// The label of the button that backs out, or an empty string when there
    /// is none.
    /// </summary>
    public string CancelText => Request.CancelText ?? string.Empty;

    /// <summary>True when there is a button to back out with.</summary>
    public bool HasCancel => Request.CancelText is not null;

    /// <summary>The confirm that has to be ticked off.</summary>
    public string? TickText => Request.TickText;

    /// <summary>True when the confirm has to be ticked off before it is enabled.</summary>
    public bool HasTick => Request.TickText is not null;

    /// <summary>True when the question is asked in the careful tone.</summary>
    public bool IsCareful => Request.Tone == DialogTone.Careful;

    /// <summary>The accent behind the headline and the confirm button.</summary>
    public string Tone => IsCareful ? "Warning" : "Accent";

    /// <summary>The symbol in the coloured disc.</summary>
    public string IconKey => IsCareful ? "Icon.Warning" : "Icon.Info";

    /// <summary>True once the tick box has been ticked.</summary>
    public bool IsTicked {
        get => _isTicked;
        set {
            if (!SetProperty(ref _isTicked, value)) {
                return;
            }
            // The confirm button follows the tick, so unticking it disables the button again.
            OnPropertyChanged(nameof(CanConfirm));
            ConfirmCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>True when the confirm button answers.</summary>
    public bool CanConfirm => !HasTick || IsTicked;

    /// <summary>Answers yes.</summary>
    public RelayCommand ConfirmCommand { get; }

    /// <summary>Backs out.</summary>
    public RelayCommand CancelCommand { get; }

    private void Finish(bool confirmed) {
        if (_closed) {
            return;
        }
        // Set before calling _close, so a press that arrives while the owner is still handling the
        // answer is ignored.
        _closed = true;
        _close(confirmed);
    }
}
