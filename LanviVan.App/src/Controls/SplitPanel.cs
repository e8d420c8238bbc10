using System.Windows;
using System.Windows.Controls;

namespace LanviVan.App.Controls;

/// <summary>
/// Two children side by side, the side one held to <see cref="SideWidth"/> and the main one taking
/// the rest of the width. Below <see cref="StackBelow"/> the children stack vertically instead,
/// separated by <see cref="Gap"/>.
/// </summary>
public sealed class SplitPanel : Panel
{
    public static readonly DependencyProperty SideWidthProperty =
        DependencyProperty.Register(nameof(SideWidth), typeof(double), typeof(SplitPanel),
            new FrameworkPropertyMetadata(280d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(SplitPanel),
            new FrameworkPropertyMetadata(18d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Width below which the panel stacks its children instead of holding <see cref="SideWidth"/> beside them.
    /// </summary>
    public static readonly DependencyProperty StackBelowProperty =
        DependencyProperty.Register(nameof(StackBelow), typeof(double), typeof(SplitPanel),
            new FrameworkPropertyMetadata(760d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double SideWidth { get => (double)GetValue(SideWidthProperty); set => SetValue(SideWidthProperty, value); }
    public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }
    public double StackBelow { get => (double)GetValue(StackBelowProperty); set => SetValue(StackBelowProperty, value); }

    /// <summary>
    /// Only the first two children take part in the layout. The first is always the main part and
    /// the second is always the side part.
    /// </summary>
    private UIElement Main => InternalChildren.Count > 0 ? InternalChildren[0] : null;
    private UIElement Side => InternalChildren.Count > 1 ? InternalChildren[1] : null;

    /// <summary>
    /// True when the last measure had unbounded width, so the arrange pass keeps the stacked layout.
    /// </summary>
    private bool _measuredUnbounded;

    /// <summary>
    /// True when the available width is below <see cref="StackBelow"/>, and the children stack
    /// vertically instead. Unbounded width stacks too, so the panel can sit inside another panel
    /// that reports infinity and lets its content say how wide it wants to be.
    /// </summary>
    private bool IsStacked(double width) => double.IsInfinity(width) || width < StackBelow;

    /// <summary>
    /// Collapsed or missing children count as zero size and get no gap, so one visible child fills
    /// the space without a gap left over.
    /// </summary>
    private static bool Shows(UIElement element) =>
        element != null && element.Visibility != Visibility.Collapsed;

    protected override Size MeasureOverride(Size availableSize)
    {
        var main = Main;
        var side = Side;

        // Children past the second are measured with no room, so they add nothing to the size.
        for (var i = 2; i < InternalChildren.Count; i++)
        {
            InternalChildren[i]?.Measure(new Size(0, 0));
        }

        // The same IsStacked test is used in MeasureOverride and ArrangeOverride, and an unbounded
        // measure keeps the arrange stacked. Keeping the two in step stops the measured and arranged
        // layouts from disagreeing.
        _measuredUnbounded = double.IsInfinity(availableSize.Width);
        if (IsStacked(availableSize.Width))
        {
            var width = availableSize.Width;
            main?.Measure(new Size(width, double.PositiveInfinity));
            side?.Measure(new Size(width, double.PositiveInfinity));

            var mainHeight = Shows(main) ? main.DesiredSize.Height : 0;
            var sideHeight = Shows(side) ? side.DesiredSize.Height : 0;
            var gap = Shows(main) && Shows(side) ? Gap : 0;

            // With unbounded width the panel reports the wider child's desired width, because
            // returning infinity from measure is not allowed.
            return new Size(double.IsInfinity(width) ? System.Math.Max(main?.DesiredSize.Width ?? 0, side?.DesiredSize.Width ?? 0) : width,
                mainHeight + gap + sideHeight);
        }

        var sideDesired = Shows(side) ? SideWidth : 0;
        // With the default values and 1000 available, the main part gets 1000 - 280 - 18 = 702.
        // The Math.Max clamp keeps this at 0 when the width is very narrow.
        var mainAvailable = System.Math.Max(0, availableSize.Width - sideDesired - (Shows(side) ? Gap : 0));
        main?.Measure(new Size(mainAvailable, double.PositiveInfinity));
        side?.Measure(new Size(sideDesired, double.PositiveInfinity));

        // The side column is held to SideWidth, never to its own DesiredSize. Heights are free to
        // follow the content.
        var height = System.Math.Max(Shows(main) ? main.DesiredSize.Height : 0,
            Shows(side) ? side.DesiredSize.Height : 0);

        // The side-by-side branch is only reached with a finite width, so the full available width
        // can be returned as is.
        return new Size(availableSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var main = Main;
        var side = Side;

        // Children past the second are arranged into an empty rectangle.
        for (var i = 2; i < InternalChildren.Count; i++)
        {
            InternalChildren[i]?.Arrange(new Rect());
        }

        if (_measuredUnbounded || IsStacked(finalSize.Width))
        {
            var mainHeight = Shows(main) ? main.DesiredSize.Height : 0;
            main?.Arrange(new Rect(0, 0, finalSize.Width, mainHeight));

            // The side part starts below the main part, and the gap is added only when both parts
            // are visible.
            var top = mainHeight + (Shows(main) && Shows(side) ? Gap : 0);
            side?.Arrange(new Rect(0, top, finalSize.Width, Shows(side) ? side.DesiredSize.Height : 0));
            return finalSize;
        }

        var sideWidth = Shows(side) ? SideWidth : 0;
        var mainWidth = System.Math.Max(0, finalSize.Width - sideWidth - (Shows(side) ? Gap : 0));

        main?.Arrange(new Rect(0, 0, mainWidth, Shows(main) ? main.DesiredSize.Height : 0));
        // The side part is pinned to the right edge. Any remaining slack falls between the two
        // parts and does not push the side part in.
        side?.Arrange(new Rect(finalSize.Width - sideWidth, 0, sideWidth, Shows(side) ? side.DesiredSize.Height : 0));

        return finalSize;
    }
}
