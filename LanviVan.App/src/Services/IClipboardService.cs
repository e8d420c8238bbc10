namespace LanviVan.App.Services;

/// <summary>Clipboard access that reports whether the text was placed.</summary>
public interface IClipboardService
{
    /// <summary>
    /// Returns false when the text could not be placed, so callers can report that instead of
    /// throwing.
    /// </summary>
    bool TrySetText(string text);
}
