using System.Windows;
using System.Windows.Threading;

namespace LanviVan.App.Views;

/// <summary>
/// Keeps an element from taking the clicks of a double-click that began before it appeared, so a
/// freshly shown prompt is not answered by accident.
/// </summary>
/// <remarks>
/// This cannot use <see cref="UIElement.IsEnabled"/>. Disabling an ancestor disables its descendants, so a
/// guard held there stops the card from ever finishing the dialog that held it. It confines itself to its
/// own element.
/// </remarks>
internal sealed class ClickGuard
{
    private readonly UIElement _element;
    private readonly DispatcherTimer _timer;

    public ClickGuard(UIElement element)
    {
        _element = element;

        // Held for the platform's own double-click time, kept within a sane range.
        var hold = Math.Clamp((int)GetDoubleClickTime(), 200, 900);

        // Input priority lets the tick run in the same queue as the clicks it is meant to outlast.
        _timer = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(hold)
        };
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            // Only hit testing is switched off, so keyboard input and the dialog's own commands
            // still reach the element during the hold.
            _element.IsHitTestVisible = true;
        };
    }

    /// <summary>
    /// Ignores the clicks a held button delivers and does nothing else. A new hold extends the current
    /// one rather than replacing it.
    /// </summary>
    public void Hold()
    {
        _element.IsHitTestVisible = false;
        // Stopping before starting restarts the interval from now, which is what extends an active
        // hold.
        _timer.Stop();
        _timer.Start();
    }

    /// <remarks>
    /// In user32 rather than System.Windows.Forms, so the overlay does not pull the Forms assembly into a
    /// program that otherwise has no reason to carry it. WinForms's SystemInformation.DoubleClickTime is
    /// this number.
    /// </remarks>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();
}
