using System.Windows;
using System.Windows.Controls;

namespace LanviVan.App.Controls;

/// <summary>
/// Lays its children out in up to <see cref="Columns"/> columns, dropping to
/// fewer whenever the panel is too narrow to keep each column at least
/// <see cref="MinColumnWidth"/> wide. Rows keep the height of their tallest
/// card, so an action's body that wraps to two lines costs the whole row two.
/// A card on a visibility-collapsed child is placed and measured as if it were
/// not there, so nothing stretches into the space it left behind.
/// </summary>
public sealed class ResponsiveColumns : Panel
{
	public static readonly DependencyProperty ColumnsProperty =
		DependencyProperty.Register(nameof(Columns), typeof(int), typeof(ResponsiveColumns),
			new FrameworkPropertyMetadata(2, FrameworkPropertyMetadataOptions.AffectsMeasure));

	public static readonly DependencyProperty MinColumnWidthProperty =
		DependencyProperty.Register(nameof(MinColumnWidth), typeof(double), typeof(ResponsiveColumns),
			new FrameworkPropertyMetadata(280d, FrameworkPropertyMetadataOptions.AffectsMeasure));

	public static readonly DependencyProperty ColumnGapProperty =
		DependencyProperty.Register(nameof(ColumnGap), typeof(double), typeof(ResponsiveColumns),
			new FrameworkPropertyMetadata(16d, FrameworkPropertyMetadataOptions.AffectsMeasure));

	public static readonly DependencyProperty RowGapProperty =
		DependencyProperty.Register(nameof(RowGap), typeof(double), typeof(ResponsiveColumns),
			new FrameworkPropertyMetadata(16d, FrameworkPropertyMetadataOptions.AffectsMeasure));

	/// <summary>How many columns actually fit a panel this wide.</summary>
	public static int ColumnsFor(double width, int maxColumns, double minColumnWidth, double gap)
	{
		// Zero or negative Columns is treated as one column.
		maxColumns = Math.Max(1, maxColumns);
		// Unbounded width, as inside a horizontal scroller, uses the most columns allowed.
		if (double.IsNaN(width) || double.IsInfinity(width)) return maxColumns;

		// Width 600, minimum 280, gap 16 gives floor(616/296) = 2 columns; below 576 it drops to
		// 1.
		return Math.Clamp((int)Math.Floor((width + gap) / (Math.Max(1, minColumnWidth) + gap)), 1, maxColumns);
	}

	readonly List<double> _rowHeights = [];

	public int Columns
	{
		get => (int)GetValue(ColumnsProperty);
		set => SetValue(ColumnsProperty, value);
	}

	public double MinColumnWidth
	{
		get => (double)GetValue(MinColumnWidthProperty);
		set => SetValue(MinColumnWidthProperty, value);
	}

	public double ColumnGap
	{
		get => (double)GetValue(ColumnGapProperty);
		set => SetValue(ColumnGapProperty, value);
	}

	public double RowGap
	{
		get => (double)GetValue(RowGapProperty);
		set => SetValue(RowGapProperty, value);
	}

	List<UIElement> VisibleChildren()
	{
		var visible = new List<UIElement>(InternalChildren.Count);
		foreach (UIElement? child in InternalChildren)
			if (child is not null && child.Visibility != Visibility.Collapsed) visible.Add(child);
		return visible;
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		_rowHeights.Clear();

		// Collapsed children are measured to nothing, so no size from an earlier,
		// different width is left behind on them.
		foreach (UIElement? child in InternalChildren)
			if (child is not null && child.Visibility == Visibility.Collapsed) child.Measure(new Size(0, 0));

		var visible = VisibleChildren();
		if (visible.Count == 0) return new Size(0, 0);

		int columns = ColumnsFor(availableSize.Width, Columns, MinColumnWidth, ColumnGap);
		bool infinite = double.IsInfinity(availableSize.Width);
		double columnWidth = infinite
			? double.PositiveInfinity
			: Math.Max(0, (availableSize.Width - (ColumnGap * (columns - 1))) / columns);

		double height = 0, widest = 0;
		for (int row = 0; row < visible.Count; row += columns)
		{
			double rowHeight = 0;
			for (int c = row; c < Math.Min(row + columns, visible.Count); c++)
			{
				// Children get unbounded height so a card's own content decides the row height.
				visible[c].Measure(new Size(columnWidth, double.PositiveInfinity));
				rowHeight = Math.Max(rowHeight, visible[c].DesiredSize.Height);
				widest = Math.Max(widest, visible[c].DesiredSize.Width);
			}
			_rowHeights.Add(rowHeight);
			height += rowHeight;
		}
		// N rows have N - 1 gaps between them.
		height += RowGap * (_rowHeights.Count - 1);

		// A bounded width is taken as given; only an unbounded one is sized from
		// the widest child, with the columns laid out side by side.
		double width = infinite ? (widest * columns) + (ColumnGap * (columns - 1)) : availableSize.Width;
		return new Size(width, height);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		var visible = VisibleChildren();
		if (visible.Count == 0) return finalSize;

		int columns = ColumnsFor(finalSize.Width, Columns, MinColumnWidth, ColumnGap);
		double columnWidth = Math.Max(0, (finalSize.Width - (ColumnGap * (columns - 1))) / columns);

		double offsetY = 0;
		int rowIndex = 0;
		for (int row = 0; row < visible.Count; row += columns, rowIndex++)
		{
			// A card whose content overflowed its cell still has to share the
			// row height every card in that row is arranged to, or the row's
			// height and its cards' rects disagree about what the row is.
			double rowHeight = 0;
			for (int c = row; c < Math.Min(row + columns, visible.Count); c++)
				rowHeight = Math.Max(rowHeight, visible[c].DesiredSize.Height);
			// _rowHeights comes from the last measure; the guard covers an arrange that sees more
			// rows than that measure did.
			if (rowIndex < _rowHeights.Count)
				rowHeight = Math.Max(rowHeight, _rowHeights[rowIndex]);

			for (int c = row; c < Math.Min(row + columns, visible.Count); c++)
			{
				int col = c - row;
				// Every cell in a row gets the full row height, so shorter cards stretch to their
				// tallest neighbour.
				visible[c].Arrange(new Rect(col * (columnWidth + ColumnGap), offsetY, columnWidth, rowHeight));
			}
			offsetY += rowHeight + RowGap;
		}

		// Keeps every hidden child's rect explicit instead of trusting the stale
		// rect it was last arranged at while visible.
		foreach (UIElement? child in InternalChildren)
			if (child is not null && child.Visibility == Visibility.Collapsed) child.Arrange(default);

		return finalSize;
	}
}
