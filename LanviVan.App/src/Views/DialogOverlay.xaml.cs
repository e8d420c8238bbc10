/*
 * Follows the DialogService set as DataContext and reacts only to changes of its Current property.
 * When a dialog appears, it remembers the focused element outside the overlay, blocks clicks on
 * the card for about a double-click time, and then focuses a button. When Current returns to null,
 * it restores the remembered element or falls back to the first focusable element under the
 * window's PageHost. Escape is swallowed while a dialog is open.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using LanviVan.App.Services;
using LanviVan.Core;

namespace LanviVan.App.Views;

/// <summary>
/// Renders whatever <see cref="DialogService.Current"/> holds, and signals focus in and focus out.
/// </summary>
/// <remarks>
/// When a dialog opens, focus goes to the safe choice inside the card; when it closes, focus returns to
/// where it was, or to the page if that is gone.
/// </remarks>
public partial class DialogOverlay : System.Windows.Controls.UserControl
{
    private readonly ClickGuard _cardGuard;
    private DialogService? _dialogs;
    private IInputElement? _returnFocus;

    public DialogOverlay()
    {
        InitializeComponent();
        _cardGuard = new ClickGuard(Card);
        DataContextChanged += OnDataContextChanged;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing from the previous service stops a replaced DataContext from still driving
        // this overlay.
        if (_dialogs is not null)
        {
            _dialogs.PropertyChanged -= OnDialogsChanged;
        }

        // Any other DataContext leaves _dialogs null, so the overlay then reacts to nothing.
        _dialogs = e.NewValue as DialogService;

        if (_dialogs is not null)
        {
            _dialogs.PropertyChanged += OnDialogsChanged;
        }
    }

    private void OnDialogsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DialogService.Current) || _dialogs is not { } dialogs)
        {
            return;
        }

        if (dialogs.Current is not null)
        {
            // Only the first open records a target, so a dialog replacing another keeps the
            // original one. Focus already inside the overlay is not kept, because it goes away
            // with the card.
            if (_returnFocus is null && Keyboard.FocusedElement is DependencyObject focused && !IsInside(focused))
            {
                _returnFocus = Keyboard.FocusedElement;
            }

            _cardGuard.Hold();
            // Loaded priority runs after pending layout, so the visibility check in
            // FocusSafeChoice sees the new dialog's buttons.
            _ = Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded, FocusSafeChoice);
        }
        else
        {
            _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, RestoreFocus);
        }
    }

    private void FocusSafeChoice()
    {
        // The dialog may have closed before this deferred call ran.
        if (_dialogs?.Current is null)
        {
            return;
        }

        // Cancel is the safe choice when shown; a dialog without it gets focus on Confirm.
        if (CancelButton.IsVisible)
        {
            _ = CancelButton.Focus();
        }
        else
        {
            _ = ConfirmButton.Focus();
        }
    }

    private void RestoreFocus()
    {
        // Another dialog opened before this ran, so the saved target stays for it.
        if (_dialogs?.Current is not null)
        {
            return;
        }

        var target = _returnFocus;
        // It is cleared first so the next dialog records its own target even if focusing fails.
        _returnFocus = null;

        if (target is UIElement element && element.IsVisible && element.IsEnabled && element.Focusable
            && element.Focus())
        {
            return;
        }

        // Fall back to the page rather than leaving focus with nothing in it.
        var host = Window.GetWindow(this)?.FindName("PageHost") as DependencyObject;
        if (host is not null)
        {
            FocusFirst(host);
        }
    }

    /// <summary>
    /// Depth-first in child order; stops at the first element that accepts focus. A control with
    /// IsTabStop false is passed over, but its children are still searched.
    /// </summary>
    private static bool FocusFirst(DependencyObject root)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);

            // Hidden content is skipped outright.
            if (child is UIElement candidate && !candidate.IsVisible)
            {
                continue;
            }

            if (child is UIElement focusable && focusable.Focusable && focusable.IsEnabled
                && (focusable is not System.Windows.Controls.Control control || control.IsTabStop)
                && focusable.Focus())
            {
                return true;
            }

            if (FocusFirst(child))
            {
                return true;
            }
        }

        return false;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Escape, the cancel direction, is handled here; while a dialog is open it goes no further.
        if (e.Key == Key.Escape
            && _dialogs?.Current is { } dialog)
        {
            // Without a cancel, Escape is still swallowed, so it cannot dismiss the dialog or
            // reach the page.
            if (dialog.HasCancel)
            {
                dialog.CancelCommand.Execute(null);
            }

            e.Handled = true;
        }
    }

    private bool IsInside(DependencyObject element)
    {
        // Uses the visual parent for visuals and the logical parent otherwise, so content elements
        // without a visual parent are still walked.
        for (DependencyObject? node = element; node is not null;
            node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : System.Windows.LogicalTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, this))
            {
                return true;
            }
        }

        return false;
    }
}
