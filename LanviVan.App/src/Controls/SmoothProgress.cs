using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace LanviVan.App.Controls;

/// <summary>
/// Easing progress bar motion. WPF's <see cref="System.Windows.Controls.ProgressBar.Value"/>
/// snaps on a binding update, so every refreshed reading makes the bar jump.
/// This attached property animates toward the new value instead, so the fill glides between
/// updates even though the underlying data arrives in coarse steps.
/// Usage: <c>&lt;ProgressBar u:SmoothProgress.Value="{Binding Done, Mode=OneWay}" /&gt;</c>
/// </summary>
public static class SmoothProgress
{
    /// <summary>Target value.</summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.RegisterAttached(
            "Value", typeof(double), typeof(SmoothProgress),
            new PropertyMetadata(0.0, OnValueChanged));

    public static double GetValue(DependencyObject element) => (double)element.GetValue(ValueProperty);
    public static void SetValue(DependencyObject element, double value) => element.SetValue(ValueProperty, value);

    /// <summary>
    /// Each upward step runs for 450 ms. A new target that arrives mid-glide starts a fresh 450 ms
    /// from the current shown value.
    /// </summary>
    private static readonly Duration Glide = new(TimeSpan.FromMilliseconds(450));

    private static void OnValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        // The attached property only has an effect on RangeBase controls such as ProgressBar and
        // Slider. On any other element it is ignored.
        if (element is not RangeBase bar)
        {
            return;
        }

        var target = (double)e.NewValue;

        // Before the bar has loaded, or when the value goes down, drop any running animation and
        // set the value directly; otherwise glide up from whatever the bar shows now.
        if (!bar.IsLoaded || target < bar.Value)
        {
            // Passing null removes the animation layer. Without that, the local value set below
            // would stay hidden under the animated value.
            bar.BeginAnimation(RangeBase.ValueProperty, null);
            bar.Value = target;
            return;
        }

        var glide = new DoubleAnimation(target, Glide)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        // SnapshotAndReplace starts from the value on screen right now, so a mid-glide update
        // carries on smoothly instead of restarting from the old base.
        bar.BeginAnimation(RangeBase.ValueProperty, glide, HandoffBehavior.SnapshotAndReplace);
    }
}
