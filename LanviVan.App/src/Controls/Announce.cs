using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LanviVan.App.Controls;

/// <summary>
/// Chooses when a text element tells screen readers it changed.
/// </summary>
public static class Announce
{
	/// <summary>
	/// Any of these three set to true attaches the shared tracker; setting one back to false does
	/// not detach it.
	/// </summary>
	public static readonly DependencyProperty ChangesProperty =
		DependencyProperty.RegisterAttached("Changes", typeof(bool), typeof(Announce),
			new PropertyMetadata(false, OnModeChanged));

	public static readonly DependencyProperty WhenShownProperty =
		DependencyProperty.RegisterAttached("WhenShown", typeof(bool), typeof(Announce),
			new PropertyMetadata(false, OnModeChanged));

	public static readonly DependencyProperty OnLoadProperty =
		DependencyProperty.RegisterAttached("OnLoad", typeof(bool), typeof(Announce),
			new PropertyMetadata(false, OnModeChanged));

	/// <summary>Turn on when the text section changes.</summary>
	public static bool GetChanges(DependencyObject element) => (bool)element.GetValue(ChangesProperty);
	public static void SetChanges(DependencyObject element, bool value) => element.SetValue(ChangesProperty, value);

	/// <summary>Turn on for results that appear when a tab opens.</summary>
	public static bool GetWhenShown(DependencyObject element) => (bool)element.GetValue(WhenShownProperty);
	public static void SetWhenShown(DependencyObject element, bool value) => element.SetValue(WhenShownProperty, value);

	/// <summary>Turn on for alerts that appear as soon as the page loads.</summary>
	public static bool GetOnLoad(DependencyObject element) => (bool)element.GetValue(OnLoadProperty);
	public static void SetOnLoad(DependencyObject element, bool value) => element.SetValue(OnLoadProperty, value);

	static void OnModeChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
	{
		if (element is not FrameworkElement target) return;

		// Starts a tracker only if one of the settings is on and none is already here.
		if (!(bool)e.NewValue || target.GetValue(TrackerProperty) is Tracker) return;

		// A live region that is Off is never read, so it is made polite.
		if (AutomationProperties.GetLiveSetting(target) == AutomationLiveSetting.Off)
			AutomationProperties.SetLiveSetting(target, AutomationLiveSetting.Polite);

		// One tracker serves all three settings; each handler checks its own setting at the moment
		// it fires.
		target.SetValue(TrackerProperty, new Tracker(target));
	}

	/// <summary>
	/// Restarting the timer on every change would keep a streamed reply from
	/// ever being spoken, so reads are kept at least this far apart instead.
	/// </summary>
	static readonly TimeSpan MinimumGap = TimeSpan.FromSeconds(2);

	static readonly DependencyProperty TrackerProperty =
		DependencyProperty.RegisterAttached("Tracker", typeof(Tracker), typeof(Announce),
			new PropertyMetadata());

	sealed class Tracker
	{
		static readonly DependencyPropertyDescriptor TextDescriptor =
			DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));

		readonly FrameworkElement _element;
		readonly DispatcherTimer _timer;

		bool _armed;
		bool _listening;
		bool _pending;
		DateTime _lastRead = DateTime.MinValue;

		public Tracker(FrameworkElement element)
		{
			_element = element;
			_timer = new DispatcherTimer(DispatcherPriority.Background, element.Dispatcher);
			// The timer only ever runs for one delayed read, so each tick stops it before reading;
			// Queue restarts it if more text arrives.
			_timer.Tick += (_, _) => { _timer.Stop(); Read(); };

			element.Loaded += OnLoaded;
			element.Unloaded += OnUnloaded;
			element.IsVisibleChanged += OnIsVisibleChanged;

			// An element that has already loaded gets no further Loaded event.
			if (element.IsLoaded) OnLoaded(element, new RoutedEventArgs());
		}

		void OnLoaded(object sender, RoutedEventArgs e)
		{
			// Only a TextBlock's Text is watched; other elements can announce only on load or when
			// shown.
			if (!_listening && _element is TextBlock)
			{
				TextDescriptor.AddValueChanged(_element, OnTextChanged);
				_listening = true;
			}

			// Drawing can still change the text and visibility after Loaded has run.
			_element.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
			{
				// Stays false if the element unloaded before this pass ran, so a quick load and
				// unload announces nothing.
				_armed = _element.IsLoaded;
				if (_armed && GetOnLoad(_element)) Queue();
			}));
		}

		void OnUnloaded(object sender, RoutedEventArgs e)
		{
			_armed = false;
			_timer.Stop();

			if (_listening)
			{
				// The descriptor holds a strong reference to the handler, so it is removed on
				// unload to let the element be collected.
				TextDescriptor.RemoveValueChanged(_element, OnTextChanged);
				_listening = false;
			}
		}

		void OnTextChanged(object? sender, EventArgs e)
		{
			if (_armed && GetChanges(_element)) Queue();
		}

		void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (_armed && (bool)e.NewValue && GetWhenShown(_element)) Queue();
		}

		void Queue()
		{
			// With _lastRead at MinValue the first read is due at once; a read 0.5 s ago gives a
			// wait of 1.5 s.
			var wait = _lastRead + MinimumGap - DateTime.UtcNow;
			if (wait <= TimeSpan.Zero)
			{
				if (_pending || _timer.IsEnabled) return;   // one is already waiting
				_pending = true;
				_element.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { _pending = false; Read(); }));
				return;
			}
			// Changes that land while a read is pending fold into that one read, which speaks the
			// latest text when it fires.
			if (_timer.IsEnabled) return;   // one is already waiting

			_timer.Interval = wait;
			_timer.Start();
		}

		void Read()
		{
			// A hidden or empty element has nothing to read.
			if (!_element.IsVisible) return;
			if (_element is TextBlock t && t.Text?.Length == 0) return;

			// With no screen reader listening, nothing is read and _lastRead is left alone, so the
			// next change is not delayed.
			if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;

			var peer = UIElementAutomationPeer.FromElement(_element)
				?? UIElementAutomationPeer.CreatePeerForElement(_element);
			if (peer is null) return;

			// The gap is measured from the last read actually raised, not from the last change.
			_lastRead = DateTime.UtcNow;
			peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
		}
	}
}
