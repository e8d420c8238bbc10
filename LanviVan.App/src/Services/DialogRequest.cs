namespace LanviVan.App.Services;

/// <summary>
/// One question for <see cref="IDialogService.ConfirmAsync"/>: what it says and which buttons it offers.
/// </summary>
public sealed class DialogRequest
{
    /// <summary>The headline.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>The body, one entry per paragraph.</summary>
    public IReadOnlyList<string> Paragraphs { get; init; } = [];

    /// <summary>Things listed under the body, such as the folders a clean-up will clear. Never null.</summary>
    public IReadOnlyList<DialogItem> Items { get; init; } = [];

    /// <summary>The label of the button that answers yes.</summary>
    public string ConfirmText { get; init; } = "OK";

    /// <summary>
    /// The label of the button that backs out. Most questions offer one, so it defaults to
    /// "Cancel"; null leaves a question that can only be answered yes.
    /// </summary>
    public string? CancelText { get; init; } = "Cancel";

    /// <summary>A statement that must be ticked before the yes button works, or null for none.</summary>
    public string? TickText { get; init; }

    /// <summary>How weighty the question is.</summary>
    public DialogTone Tone { get; init; } = DialogTone.Normal;
}
