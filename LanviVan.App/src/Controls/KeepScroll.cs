using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LanviVan.App.ViewModels.Pages;

using DependencyProperty = System.Windows.DependencyProperty;

namespace LanviVan.App.Controls;

/// <summary>
/// Remembers where a page's scroll viewer is, and puts it back the next time the
/// page loads or its data context changes.
/// </summary>
public static class KeepScroll
{
	static readonly DependencyProperty RestoringProperty =
		DependencyProperty.RegisterAttached("Restoring", typeof(bool), typeof(KeepScroll),
			new PropertyMetadata(false));

	public static readonly DependencyProperty EnabledProperty =
		DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(KeepScroll),
			new PropertyMetadata(false, OnEnabledChanged));

	public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);
	public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

	static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		// Handlers are only added when the setting turns on; turning it off leaves them attached.
		if (d is not ScrollViewer scroller || e.NewValue is not true) return;

		scroller.ScrollChanged += (_, args) =>
		{
			// Viewport-only resizes change neither offset nor extent and are ignored.
			if (args.VerticalChange == 0 && args.ExtentHeightChange == 0) return;
			if ((bool)scroller.GetValue(RestoringProperty)) return;

			// Offsets are stored only on a PageViewModel; any other data context is not tracked.
			if (scroller.DataContext is PageViewModel page) page.ScrollOffset = scroller.VerticalOffset;
		};

		scroller.Loaded += (_, _) => Restore(scroller);
		scroller.DataContextChanged += (_, _) => Restore(scroller);
	}

	static void Restore(ScrollViewer scroller)
	{
		if (scroller.DataContext is not PageViewModel page) return;

		// The flag suppresses the ScrollChanged handler while we are the ones
		// scrolling, so the restore cannot overwrite the very value it reads.
		scroller.SetValue(RestoringProperty, true);
		scroller.ScrollToVerticalOffset(page.ScrollOffset);

		// The extent is not final until the page has been measured, which a
		// freshly created tab has not done at Loaded.
		scroller.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
		{
			// Skips the second scroll if the viewer has moved to another page in the meantime.
			if (ReferenceEquals(scroller.DataContext, page))
				scroller.ScrollToVerticalOffset(page.ScrollOffset);

			// Cleared in a later pass, so the scroll events the restore caused
			// have run and cannot write the page's offset back down.
			scroller.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,
				new Action(() => scroller.SetValue(RestoringProperty, false)));
		}));
	}
}
