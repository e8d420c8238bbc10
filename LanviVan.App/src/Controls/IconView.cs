/*
 * Draws a stroked, unfilled geometry authored on a 24x24 grid, scaled uniformly into the largest
 * square that fits the element and centered in it. The stroke colour comes from the inherited text
 * foreground, and the element asks for at most 20x20.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace LanviVan.App.Controls;

/// <summary>
/// Draws one icon from the sidebar set: a <c>PathGeometry</c> that fits a 24x24
/// design grid, rendered with round joins/caps.
/// </summary>
public sealed class IconView : FrameworkElement
{
	static IconView()
	{
		// Turning off focus keeps keyboard navigation from stopping on a purely decorative icon;
		// snapping to device pixels keeps its thin strokes from blurring across pixel edges.
		FocusableProperty.OverrideMetadata(typeof(IconView), new FrameworkPropertyMetadata(false));
		SnapsToDevicePixelsProperty.OverrideMetadata(typeof(IconView),
			new FrameworkPropertyMetadata(true));
	}

	public static readonly DependencyProperty DataProperty =
		DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(IconView),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>
	/// Sharing TextElement.Foreground with inheritance lets the icon take the text colour set on an
	/// ancestor; Gray appears only when no ancestor sets one.
	/// </summary>
	public static readonly DependencyProperty ForegroundProperty =
		TextElement.ForegroundProperty.AddOwner(typeof(IconView),
			new FrameworkPropertyMetadata(Brushes.Gray,
				FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

	/// <summary>
	/// The pen is applied after the scale transform, so this thickness is in grid units: in a 20px
	/// box a 1.7 stroke renders about 1.7 * 20 / 24 ≈ 1.42px wide.
	/// </summary>
	public static readonly DependencyProperty StrokeThicknessProperty =
		DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(IconView),
			new FrameworkPropertyMetadata(1.7, FrameworkPropertyMetadataOptions.AffectsRender));

	public Geometry? Data
	{
		get => (Geometry?)GetValue(DataProperty);
		set => SetValue(DataProperty, value);
	}

	public Brush Foreground
	{
		get => (Brush)GetValue(ForegroundProperty);
		set => SetValue(ForegroundProperty, value);
	}

	public double StrokeThickness
	{
		get => (double)GetValue(StrokeThicknessProperty);
		set => SetValue(StrokeThicknessProperty, value);
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		// Asks for 20x20 but accepts less, e.g. 16x30 available gives 16x20.
		const double Extent = 20;

		return new Size(Math.Min(Extent, availableSize.Width),
		                Math.Min(Extent, availableSize.Height));
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		// Data is laid out on a 24x24 design grid, which is scaled to the box here.
		var geometry = Data;
		if (geometry is null) return;

		double size = Math.Min(ActualWidth, ActualHeight);
		if (size <= 0) return;

		var pen = new Pen(Foreground, StrokeThickness)
		{
			StartLineCap = PenLineCap.Round,
			EndLineCap = PenLineCap.Round,
			LineJoin = PenLineJoin.Round
		};

		// Fills whatever square box the icon has, centered.
		drawingContext.PushTransform(new TranslateTransform((ActualWidth - size) / 2,
		                                                    (ActualHeight - size) / 2));
		// Maps grid units to pixels, e.g. a 20px square gives a factor of 20 / 24 ≈ 0.833.
		drawingContext.PushTransform(new ScaleTransform(size / 24, size / 24));

		drawingContext.DrawGeometry(null, pen, geometry);

		// Pops in reverse order, removing the scale and then the translate.
		drawingContext.Pop();
		drawingContext.Pop();
	}
}
