namespace LanviVan.Core.Platform;

/// <summary>Where a window goes - on the display it's opened on, and nowhere off the edge of it. A window that opens wider than the work area has no way back: its close button, the bar that moves it and the way back all go with it.</summary>
public readonly record struct WindowBounds(double Left, double Top, double Width, double Height, double MinWidth, double MinHeight);

public static class ScreenFit
{
    /// <summary>A little air around a placed window, so it doesn't sit flush on the taskbar or the display edge - which reads as the window being cut off.</summary>
    public const double Margin = 8;

    /// <summary>Size and position of the window, given the work area of the display it opens on and the size it wants to be. The minimum the window lays itself out at can never be bigger than the work area.</summary>
    public static WindowBounds Fit(double workLeft, double workTop, double workWidth, double workHeight,
        double width, double height, double minWidth, double minHeight)
    {
        // Usable area after the margin on both sides, never below 1 so a tiny or zero work area
        // still yields a positive size. Example: width 1920 gives 1904.
        var w = Math.Max(1, workWidth - 2 * Margin);
        var h = Math.Max(1, workHeight - 2 * Margin);
        // A missing, zero or negative wanted size means fill the usable area.
        if (double.IsNaN(width) || width <= 0) width = w;
        if (double.IsNaN(height) || height <= 0) height = h;
        if (double.IsNaN(minWidth) || minWidth < 0) minWidth = 0;
        if (double.IsNaN(minHeight) || minHeight < 0) minHeight = 0;

        // the minimum the window can lay itself out at is never more than the work area
        var fittedMinWidth = Math.Min(minWidth, w);
        // Capping the minimum first keeps Math.Clamp valid: its minimum can never exceed its
        // maximum, which would throw.
        var fittedMinHeight = Math.Min(minHeight, h);

        // Example: wanted 2400, minimum 2000 on a 1904 area gives minimum 1904 and width 1904.
        var fittedWidth = Math.Clamp(width, fittedMinWidth, w);
        var fittedHeight = Math.Clamp(height, fittedMinHeight, h);
        // Centred on the full work area, so the margin ends up equal on both sides. Example: left
        // 0, width 1920, fitted 1904 gives Left 8.
        return new WindowBounds(
            workLeft + (workWidth - fittedWidth) / 2,
            workTop + (workHeight - fittedHeight) / 2,
            fittedWidth, fittedHeight, fittedMinWidth, fittedMinHeight);
    }

    /// <summary>Size - and, where there's one, the position it opened at last time - given the display now. A placement that still fits inside the work area is trusted; anything else - no placement at all, a display that's no longer there - is fitted afresh.</summary>
    public static WindowBounds Place(double workLeft, double workTop, double workWidth, double workHeight,
        double width, double height, double minWidth, double minHeight, double? left, double? top)
    {
        var fitted = Fit(workLeft, workTop, workWidth, workHeight, width, height, minWidth, minHeight);
        // Without both coordinates, or with an infinite or NaN one, the centred placement stands.
        if (left is not { } l || top is not { } t || !double.IsFinite(l) || !double.IsFinite(t)) return fitted;
        // The saved corner is kept only if the whole fitted window lies inside the work area; the
        // margin is not required here, so a window may sit flush on the edge.
        return l >= workLeft && t >= workTop
            && l + fitted.Width <= workLeft + workWidth && t + fitted.Height <= workTop + workHeight
            ? fitted with { Left = l, Top = t }
            : fitted;
    }
}
