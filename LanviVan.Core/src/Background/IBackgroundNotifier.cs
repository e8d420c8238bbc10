namespace LanviVan.Core.Background;

/// <summary>Shows a background run's notifications to the person signed in (implemented by <see cref="WindowsToastNotifier" />).</summary>
public interface IBackgroundNotifier
{
    /// <summary>Shows one notification. False when Windows would not show it, so it can be held for a later run.</summary>
    bool Show(ToastMessage message);
}
