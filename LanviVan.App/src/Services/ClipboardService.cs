using System.Runtime.InteropServices;

namespace LanviVan.App.Services;

/// <summary>
/// Puts text on the clipboard so the person can place it in Settings, in a
/// browser or anywhere else that has no way to find the file by itself.
/// </summary>
/// <remarks>
/// Kept behind an interface because the Clipboard class needs a live window
/// thread and so cannot be driven from the test process.
/// </remarks>
public sealed class ClipboardService : IClipboardService {
    /// <summary>Puts the text on the clipboard, returning whether it worked.</summary>
    public bool TrySetText(string? text) {
        if (string.IsNullOrEmpty(text)) {
            return false;
            // Putting an empty string there would only erase whatever was.
        }

        try {
            // copy: true keeps the text on the clipboard after this app exits.
            System.Windows.Clipboard.SetDataObject(text, copy: true);
            return true;
        } catch (Exception ex) when (ex is ExternalException or InvalidOperationException) {
            // Another program has the clipboard open, or it refused.
            return false;
        }
    }
}
