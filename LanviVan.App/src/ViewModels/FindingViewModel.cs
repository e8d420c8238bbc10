using LanviVan.Core.Abstractions;

namespace LanviVan.App.ViewModels;

/// <summary>One finding of a tool's check, for the findings panel.</summary>
public sealed class FindingViewModel
{
    public FindingViewModel(Finding finding, Action<string> openLink)
    {
        Model = finding;
        // The link is only offered when the finding carries one; where it goes (web, Settings or a
        // page of this program) is for the runner to decide.
        OpenLinkCommand = new RelayCommand(_ => { if (finding.Link is { } link) openLink(link); }, _ => HasLink);
    }

    /// <summary>The finding as the tool reported it.</summary>
    public Finding Model { get; }

    /// <summary>The heading the panel puts this finding under, or null when the tool gave none.</summary>
    public string? Group => Model.Group;

    public string Label => Model.Label;

    public string Value => Model.Value;

    /// <summary>The technical text, empty when there is none.</summary>
    public string Detail => Model.Detail ?? string.Empty;

    public bool HasDetail => !string.IsNullOrWhiteSpace(Model.Detail);

    /// <summary>The short explanation under the line.</summary>
    public string? Note => Model.Note;

    public bool HasNote => !string.IsNullOrWhiteSpace(Model.Note);

    /// <summary>The colour, as the styles name it.</summary>
    public string Tone => Overview.ToneOf(Model.Severity);

    /// <summary>The link's words, falling back to a plain "Open" when the tool gave none.</summary>
    public string LinkText => string.IsNullOrWhiteSpace(Model.LinkText) ? "Open" : Model.LinkText;

    public bool HasLink => !string.IsNullOrWhiteSpace(Model.Link);

    /// <summary>Opens the finding's link.</summary>
    public RelayCommand OpenLinkCommand { get; }

    public override string ToString() => $"{Label}: {Value}";
}
