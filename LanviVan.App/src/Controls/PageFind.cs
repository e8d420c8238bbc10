using System.Windows;

namespace LanviVan.App.Controls;

/// <summary>
/// Marks the element the find bar is on right now.
/// </summary>
public static class PageFind
{
	/// <summary>
	/// Nothing here reads this flag; styles or triggers can key off it.
	/// </summary>
	public static readonly DependencyProperty IsTargetProperty =
		DependencyProperty.RegisterAttached("IsTarget", typeof(bool), typeof(PageFind),
			new PropertyMetadata(false));

	public static bool GetIsTarget(DependencyObject element) => (bool)element.GetValue(IsTargetProperty);
	public static void SetIsTarget(DependencyObject element, bool value) => element.SetValue(IsTargetProperty, value);
}
