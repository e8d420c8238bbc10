using System.Runtime.Versioning;
using System.Xml.Linq;
using LanviVan.Core.Logging;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Background;

/// <summary>
/// Shows a background run's notification as a Windows toast. A click, or its one button, opens
/// the message's link, in the <see cref="LaunchArguments.LinkScheme"/> scheme the installer registers.
/// </summary>
/// <remarks>
/// The Core has no Windows Runtime projection, so the toast is raised through Windows
/// PowerShell, which loads <c>Windows.UI.Notifications</c> itself. The script is fed on standard
/// input, so no message text ever becomes part of a command line.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class WindowsToastNotifier : IBackgroundNotifier
{
    /// <summary>
    /// The application id the toast is raised under: Windows PowerShell's, which Windows knows
    /// without any shortcut being registered for it.
    /// </summary>
    private const string AppId = @"{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}\WindowsPowerShell\v1.0\powershell.exe";

    private const string LogId = "background";

    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);

    private readonly ActionLogger _logger;

    public WindowsToastNotifier(ActionLogger logger) => _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    public bool Show(ToastMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var result = ProcessRunner.RunAsync(
                StartMenuRepairModule.PowerShell,
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command -",
                _logger,
                LogId,
                Limit,
                stdin: Script(message))
            .GetAwaiter().GetResult();

        if (!result.Succeeded)
        {
            _logger.Warning("Windows did not show the notification.", LogId, result.CombinedOutput.Trim());
            return false;
        }

        _logger.Info("Notification shown: " + message.Title, LogId);
        return true;
    }

    /// <summary>The toast's XML: a heading, the body, and one button, all opening the link.</summary>
    private static string ToastXml(ToastMessage message)
    {
        var toast = new XElement("toast",
            new XAttribute("activationType", "protocol"),
            new XAttribute("launch", message.Link),
            new XElement("visual",
                new XElement("binding",
                    new XAttribute("template", "ToastGeneric"),
                    new XElement("text", message.Title),
                    new XElement("text", message.Body))),
            new XElement("actions",
                new XElement("action",
                    new XAttribute("content", message.ButtonText),
                    new XAttribute("activationType", "protocol"),
                    new XAttribute("arguments", message.Link))));
        return toast.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>The PowerShell that raises the toast; any failure ends it with a non-zero exit code.</summary>
    private static string Script(ToastMessage message)
    {
        // Single-quoted PowerShell strings take everything literally except a doubled quote.
        static string Quote(string text) => "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";

        // Fed through "-Command -", PowerShell reads typed lines and runs a block only once an
        // empty line follows it, hence the empty line after the catch.
        return string.Join(Environment.NewLine,
            "$ErrorActionPreference = 'Stop'",
            "try {",
            "  [void][Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType = WindowsRuntime]",
            "  [void][Windows.Data.Xml.Dom.XmlDocument, Windows.Data.Xml.Dom.XmlDocument, ContentType = WindowsRuntime]",
            "  $xml = New-Object Windows.Data.Xml.Dom.XmlDocument",
            "  $xml.LoadXml(" + Quote(ToastXml(message)) + ")",
            "  $toast = New-Object Windows.UI.Notifications.ToastNotification $xml",
            "  [Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier(" + Quote(AppId) + ").Show($toast)",
            "} catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }",
            string.Empty,
            "exit 0",
            string.Empty);
    }
}
