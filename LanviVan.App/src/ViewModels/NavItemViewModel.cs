namespace LanviVan.App.ViewModels;

/// <summary>One entry of the left-hand navigation.</summary>
public sealed class NavItemViewModel : ObservableObject
{
    private string _badge = string.Empty;

    public NavItemViewModel(string id, string label, string iconKey)
    {
        Id = id;
        Label = label;
        IconKey = iconKey;
    }

    public string Id { get; }
    public string Label { get; }
    public string IconKey { get; }

    /// <summary>The remembered count, or empty when there is nothing to count for this entry.</summary>
    public string Badge
    {
        get => _badge;
        set
        {
            // HasBadge is derived, so it is raised only when the badge text really changes.
            if (SetProperty(ref _badge, value)) OnPropertyChanged(nameof(HasBadge));
        }
    }

    /// <summary>
    /// Empty or null both mean no badge is shown.
    /// </summary>
    public bool HasBadge => !string.IsNullOrEmpty(Badge);
}
