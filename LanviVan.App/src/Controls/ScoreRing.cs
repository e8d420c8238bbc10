/*
 * Renders a 0–100 score as a coloured clockwise arc over a full track circle, and exposes it to UI
 * Automation as a read-only progress bar. Changes to Value redraw the ring and, when a peer
 * already exists, report the clamped range value and the spoken text. Changes to ValueText report
 * only the text. The peer remembers the last text it reported, so only an actual change in wording
 * is announced.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Media;

namespace LanviVan.App.Controls;

/// <summary>
/// One score as a ring, starting at twelve o'clock and running clockwise. Its
/// name is the label next to it, so the number here is the whole content.
/// </summary>
public sealed class ScoreRing : FrameworkElement
{
	public static readonly DependencyProperty ValueProperty =
		DependencyProperty.Register(nameof(Value), typeof(double), typeof(ScoreRing),
			new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender,
				OnValueChanged));

	/// <summary>
	/// It is not marked AffectsRender because the text is never drawn; it is only spoken.
	/// </summary>
	public static readonly DependencyProperty ValueTextProperty =
		DependencyProperty.Register(nameof(ValueText), typeof(string), typeof(ScoreRing),
			new FrameworkPropertyMetadata(string.Empty, OnValueTextChanged));

	public static readonly DependencyProperty ThicknessProperty =
		DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(ScoreRing),
			new FrameworkPropertyMetadata(12d, FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty TrackBrushProperty =
		DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(ScoreRing),
			new FrameworkPropertyMetadata(Brushes.Gray,
				FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty ValueBrushProperty =
		DependencyProperty.Register(nameof(ValueBrush), typeof(Brush), typeof(ScoreRing),
			new FrameworkPropertyMetadata(Brushes.Green,
				FrameworkPropertyMetadataOptions.AffectsRender));

	public double Value
	{
		get => (double)GetValue(ValueProperty);
		set => SetValue(ValueProperty, value);
	}

	public string ValueText
	{
		get => (string)GetValue(ValueTextProperty);
		set => SetValue(ValueTextProperty, value);
	}

	public double Thickness
	{
		get => (double)GetValue(ThicknessProperty);
		set => SetValue(ThicknessProperty, value);
	}

	public Brush TrackBrush
	{
		get => (Brush)GetValue(TrackBrushProperty);
		set => SetValue(TrackBrushProperty, value);
	}

	public Brush ValueBrush
	{
		get => (Brush)GetValue(ValueBrushProperty);
		set => SetValue(ValueBrushProperty, value);
	}

	internal double ClampedValue => Clamp(Value);

	/// <summary>
	/// A blank ValueText falls back to the rounded, clamped value, e.g. Value 72.6 reads as "73 out
	/// of 100".
	/// </summary>
	internal string SpokenValue => string.IsNullOrWhiteSpace(ValueText)
		? string.Create(CultureInfo.CurrentCulture, $"{ClampedValue:0} out of 100")
		: ValueText;

	protected override AutomationPeer OnCreateAutomationPeer() => new ScoreRingAutomationPeer(this);

	static void OnValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
	{
		// FromElement returns only a peer that already exists and never creates one, so a ring
		// nobody has queried raises no events.
		if (UIElementAutomationPeer.FromElement((ScoreRing)element) is ScoreRingAutomationPeer peer)
			peer.RaiseValueChanged(Clamp((double)e.OldValue), Clamp((double)e.NewValue));
	}

	static void OnValueTextChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
	{
		// Only a ring whose peer already exists has anyone to tell.
		if (UIElementAutomationPeer.FromElement((ScoreRing)element) is ScoreRingAutomationPeer peer)
			peer.RaiseTextChanged();
	}

	/// <summary>
	/// NaN becomes 0 and the rest is limited to 0–100, e.g. 130 becomes 100 and -5 becomes 0.
	/// </summary>
	static double Clamp(double value) => Math.Clamp(double.IsNaN(value) ? 0 : value, 0, 100);

	protected override Size MeasureOverride(Size availableSize)
	{
		const double Diameter = 136;

		return new Size(Math.Min(Diameter, availableSize.Width),
		                Math.Min(Diameter, availableSize.Height));
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		double diameter = Math.Min(ActualWidth, ActualHeight);
		// The radius would be zero or negative, so nothing is drawn.
		if (diameter <= Thickness) return;

		var center = new Point(ActualWidth / 2, ActualHeight / 2);
		// The radius runs to the middle of the stroke, so its outer edge meets the box: a 136
		// diameter with 12 thickness gives 62, plus 6 for the half stroke.
		double radius = (diameter - Thickness) / 2;

		drawingContext.DrawEllipse(null, new Pen(TrackBrush, Thickness), center, radius, radius);

		double fraction = Math.Clamp(Value / 100, 0, 1);
		if (fraction <= 0) return;

		var pen = new Pen(ValueBrush, Thickness)
		{
			StartLineCap = PenLineCap.Round,
			EndLineCap = PenLineCap.Round
		};

		// An arc that ends where it starts draws nothing, so a nearly full score is drawn as a
		// whole ellipse.
		if (fraction >= 0.9999)
		{
			drawingContext.DrawEllipse(null, pen, center, radius, radius);
			return;
		}

		var start = new Point(center.X, center.Y - radius);
		double angle = fraction * 2 * Math.PI;
		// Sine gives x and negative cosine gives y, so the angle runs clockwise from the top, e.g.
		// 0.25 gives π/2 and ends at three o'clock.
		var end = new Point(center.X + (radius * Math.Sin(angle)), center.Y - (radius * Math.Cos(angle)));

		var arc = new StreamGeometry();
		using (var context = arc.Open())
		{
			context.BeginFigure(start, false, false);
			// Past one half the long way round is needed, e.g. 0.75 would otherwise draw only the
			// short 90° arc.
			context.ArcTo(end, new Size(radius, radius), 0, fraction > 0.5,
				SweepDirection.Clockwise, true, false);
		}
		arc.Freeze();

		drawingContext.DrawGeometry(null, pen, arc);
	}
}

/// <summary>
/// Only the number itself is exposed: the sentence around it lives in the label
/// the parent names the ring with, and a second copy would be spoken twice.
/// </summary>
internal sealed class ScoreRingAutomationPeer : FrameworkElementAutomationPeer, IRangeValueProvider, IValueProvider
{
	public ScoreRingAutomationPeer(ScoreRing owner) : base(owner)
	{
		// Seeded with the current text, so the first change check after the peer is created does
		// not announce unchanged wording.
		_lastText = owner.SpokenValue;
	}

	ScoreRing Ring => (ScoreRing)Owner;

	protected override string GetClassNameCore() => nameof(ScoreRing);

	protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.ProgressBar;

	protected override string GetNameCore()
	{
		string name = base.GetNameCore();
		// Uses the name set on the ring, such as one from a label it is tied to, and falls back to
		// "Score" if none is set.
		return string.IsNullOrWhiteSpace(name) ? "Score" : name;
	}

	protected override bool IsControlElementCore() => true;
	protected override bool IsContentElementCore() => true;

	public override object? GetPattern(PatternInterface patternInterface)
		=> patternInterface is PatternInterface.Value or PatternInterface.RangeValue ? this : base.GetPattern(patternInterface);

	internal void RaiseValueChanged(double oldValue, double newValue)
	{
		// Both values arrive already clamped, so a change from 120 to 150 reads as 100 to 100 and
		// raises no range event.
		if (oldValue != newValue && ListenerExists(AutomationEvents.PropertyChanged))
			RaisePropertyChangedEvent(RangeValuePatternIdentifiers.ValueProperty, oldValue, newValue);

		// Always checked, since a fallback text can differ even when a range event was skipped.
		RaiseTextChanged();
	}

	string _lastText;

	/// <summary>
	/// A value can be set again to the same number, or stream in step by step.
	/// Only an actual change in what the number reads as is announced.
	/// </summary>
	internal void RaiseTextChanged()
	{
		string text = Ring.SpokenValue;
		if (text == _lastText) return;
		string oldText = _lastText;
		_lastText = text;

		if (ListenerExists(AutomationEvents.PropertyChanged))
			RaisePropertyChangedEvent(ValuePatternIdentifiers.ValueProperty, oldText, text);
	}

	double IRangeValueProvider.Value => Ring.ClampedValue;
	double IRangeValueProvider.Minimum => 0;
	double IRangeValueProvider.Maximum => 100;
	double IRangeValueProvider.SmallChange => 1;
	double IRangeValueProvider.LargeChange => 10;
	bool IRangeValueProvider.IsReadOnly => true;

	/// <summary>
	/// The ring is display-only, so any attempt to set it through automation throws.
	/// </summary>
	void IRangeValueProvider.SetValue(double value) => throw new ElementNotEnabledException();

	string IValueProvider.Value => Ring.SpokenValue;
	bool IValueProvider.IsReadOnly => true;

	void IValueProvider.SetValue(string value) => throw new ElementNotEnabledException();
}
