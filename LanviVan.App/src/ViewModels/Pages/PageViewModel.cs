using System.Windows.Input;

namespace LanviVan.App.ViewModels.Pages;

/// <summary>
/// One page the main window shows in its page area, one at a time, as
/// <see cref="MainViewModel.CurrentPage"/>.
/// </summary>
public abstract class PageViewModel : ObservableObject
{
    private double _scrollOffset;

    /// <summary>The id the navigation uses to find this page, and so which entry is lit while it shows.</summary>
    public abstract string NavId { get; }

    /// <summary>
    /// True when the work running now belongs to this page's own rows, so the shell's progress
    /// strip stands down and the page shows it in place. <paramref name="active"/> is null while no
    /// single tool is running.
    /// </summary>
    public virtual bool ShowsWork(ModuleViewModel? active) => false;

    /// <summary>What the Back key (Alt+Left) does on this page, or null where there is no back.</summary>
    public virtual ICommand? BackKeyCommand => null;

    /// <summary>What F5 does on this page, or null where there is nothing to check again.</summary>
    public virtual ICommand? CheckAgainKeyCommand => null;

    /// <summary>Called by the shell each time the page is shown.</summary>
    public virtual void OnShown()
    {
    }

    /// <summary>Where the page was scrolled to, so coming back to it lands in the same place.</summary>
    public double ScrollOffset
    {
        get => _scrollOffset;
        set => SetProperty(ref _scrollOffset, value);
    }
}
