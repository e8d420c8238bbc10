namespace LanviVan.App.ViewModels;

public sealed partial class AutoUpdateAppViewModel
{
    /// <summary>True when a library rule keeps this app out of automatic updates.</summary>
    public bool IsExcluded => Excluded is not null;
}
