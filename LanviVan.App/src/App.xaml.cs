using System.Windows;
using LanviVan.App.Services;
using LanviVan.App.ViewModels;
using LanviVan.App.Views;
using LanviVan.Core;
using LanviVan.Core.Background;
using LanviVan.Core.Logging;
using LanviVan.Core.Safety;
using LanviVan.Core.Updating;

namespace LanviVan.App;

public partial class App : Application
{
    public static ToolkitSession? Session { get; private set; }

    /// <summary>
    /// True once Windows has begun ending the user's session.
    /// </summary>
    public static bool SessionIsEnding { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The apply stage is not the graphical program. It replaces the application in place, so it must
        // not begin a session, require elevation from itself, or open a window.
        if (e.Args.Length >= 3
            && e.Args[0] == "--apply-update")
        {
            using var updateLog = new ActionLogger();
            // A missing or unreadable process id leaves zero here; the apply stage receives
            // whatever TryParse produced.
            int.TryParse(e.Args[2], out var parentProcessId);
            await UpdateService.ApplyUpdateAsync(e.Args[1], parentProcessId, updateLog);
            // Shutdown is explicit because this launch never creates a window that could end the
            // program by closing.
            Shutdown();
            return;
        }

        // A job or a result launch runs without the graphical session and begins nothing of its own.
        var launch = LaunchArguments.Parse(e.Args);
        if (launch.Kind is LaunchKind.ActionJob or LaunchKind.ResultDialog)
        {
            await RunInBackgroundAsync(launch);
            return;
        }

        // Handlers are attached only on the graphical path, so headless launches keep their own
        // exit-code handling below.
        SessionEnding += (_, _) => SessionIsEnding = true;
        DispatcherUnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception error)
            {
                Session?.Logger.Error("Unhandled error outside the UI thread", "app", error);
                SaveCrashReport(error, "outside the interface");
            }
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Session?.Logger.Error("A background task failed and nothing was waiting for it", "app", args.Exception);
            // Marking the exception observed keeps a forgotten task from escalating into a process
            // crash after it has been logged.
            args.SetObserved();
        };

        var elevated = ElevationService.IsElevated();
        if (!StartupGuard.CanStartSession(elevated))
        {
            MessageBox.Show(
                StartupGuard.NotElevatedMessage, "Administrator rights needed",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Exit code 5 tells a caller that the program refused to start without elevation.
            Shutdown(StartupGuard.NotElevatedExitCode);
            return;
        }

        // The session is created only after the elevation check, so every earlier return leaves
        // Session null and the handlers above guard for that.
        Session = new ToolkitSession();
        Session.Logger.WriteSessionHeader(
            UpdateService.CurrentVersion.ToString(),
            elevated,
            Environment.OSVersion.VersionString);

        var settingsStore = new UiSettingsStore(Session.Logger);
        var settings = settingsStore.Load();

        var themeService = new ThemeService();
        themeService.Apply(settings.Theme);
        var textScale = new TextScaleService();
        textScale.Apply(settings.TextSize);
        var dialogs = new DialogService { Logger = Session.Logger };
        var preferences = new Preferences(settings, settingsStore, themeService, textScale);

        // The window is shown before InitializeAsync, so the user sees it while the slower
        // initialisation is awaited.
        var main = new MainViewModel(Session, dialogs, themeService, preferences);
        var window = new MainWindow(main);
        MainWindow = window;
        window.Show();

        // OpenResult runs after the window exists because opening it needs the main view model.
        if (launch.Kind == LaunchKind.OpenResult)
        {
            // A finished job has just returned control here.
            main.OpenFromLaunch(launch);
        }

        await main.InitializeAsync();
    }

    /// <summary>
    /// Runs a launch that is headless by design and reports its outcome through the exit code.
    /// </summary>
    private async Task RunInBackgroundAsync(LaunchRequest launch)
    {
        // A result dialog strands nothing, so it may close the program. A job did not: closing here would
        // close the session with an action in it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        if (launch.Kind == LaunchKind.ResultDialog)
        {
            // Exit code 6 reports a result-dialog launch; no dialog is shown on this path.
            Shutdown(6);
            return;
        }

        using var stop = new CancellationTokenSource();
        // Ending the Windows session cancels the running job through the token instead of killing
        // it mid-action.
        SessionEnding += (_, _) => stop.Cancel();

        // A fault here would otherwise leave a modal dialog open in a copy of the program that nothing
        // supervises, so it leaves instead.
        DispatcherUnhandledException += (_, args) =>
        {
            args.Handled = true;
            Shutdown(1);
        };

        int code;
        try
        {
            // A null job for an ActionJob launch throws here and is reported as exit code 1 by the
            // catch.
            code = await BackgroundHost.RunAsync(launch.Job!, UpdateService.CurrentVersion.ToString(3), stop.Token);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            code = 1;
        }

        Shutdown(code);
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Session?.Logger.Error("Something went wrong in the interface", "app", e.Exception);
        var report = SaveCrashReport(e.Exception, "in the interface");
        MessageBox.Show(
            CrashMessage(e.Exception.Message, report), AppInfo.DisplayName,
            MessageBoxButton.OK, MessageBoxImage.Error);
        // Handling the exception keeps the interface running after the message box is dismissed.
        e.Handled = true;
    }

    /// <summary>
    /// What the user sends to us when a run breaks. The sentence first, because most readers stop there;
    /// the detail after it, because the report path is the only line anyone can act on, and it has to
    /// survive being pasted.
    /// </summary>
    internal static string CrashMessage(string detail, string? reportPath)
    {
        var newLine = Environment.NewLine;
        return
            $"Something went wrong, and {AppInfo.DisplayName} stopped what it was doing.{newLine}{newLine}" +
            "If it was in the middle of a change, part of that change may already be done. " +
            "Open History to see what ran. Undo, or the restore point made before the change, can put it back." +
            $"{newLine}{newLine}Details: {detail}{newLine}{newLine}" +
            (reportPath is null
                ? "The full log is in " + LanviVan.Core.Logging.LogPaths.Logs
                : "The details are saved in " + reportPath) +
            $"{newLine}{newLine}To copy this message, press Ctrl+C.";
    }

    /// <summary>
    /// Writes the crash report while the process still has it, and says where. The log carries the path
    /// so nobody has to hunt for it. Returns null if this fails: the fault that brought us here may be
    /// disk space, and a second attempt to write has to be allowed to fail quietly rather than replace the
    /// first dialog.
    /// </summary>
    private static string? SaveCrashReport(Exception error, string where)
    {
        // Without the guarded log folder there is nowhere to write the report.
        if (LogPaths.GuardResult is null)
        {
            // Returning null makes the crash message point at the log folder instead of a report
            // file.
            return null;
        }

        var path = CrashReport.Save(
            LogPaths.Logs, error, where, UpdateService.CurrentVersion.ToString(3), DateTimeOffset.Now);

        if (path is not null)
        {
            Session?.Logger.Info("Saved the error details to " + path, "app");
        }

        return path;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Temporary files left by operations are still on disk now. Take them away rather than leaving them.
        foreach (var temp in TempFiles.Default.CleanUp())
        {
            if (!temp.Removed)
            {
                Session?.Logger.Warning(
                    "A temporary file could not be removed.", "app", temp.Path);
            }
        }

        Session?.Logger.Info("Brightfix session ended", null);
        Session?.Dispose();
        base.OnExit(e);
    }
}
