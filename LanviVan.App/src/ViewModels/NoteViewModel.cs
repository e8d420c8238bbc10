namespace LanviVan.App.ViewModels;

/// <summary>
/// One line of the overview's notes: a sentence, an icon and a tone for its coloured mark.
/// </summary>
public sealed record NoteViewModel(string Text, string IconKey, string Tone)
{
    /// <summary>
    /// Lets the note read as its sentence when shown or announced without a template.
    /// </summary>
    public override string ToString() => Text;
}
