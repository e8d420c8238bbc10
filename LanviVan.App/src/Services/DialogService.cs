using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using LanviVan.App.ViewModels;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;

namespace LanviVan.App.Services;

/// <summary>
/// Keeps one question on screen at a time and the confirmation it feeds alive
/// until it is answered.
/// </summary>
/// <remarks>
/// Asking a second question before the first has been answered queues it
/// rather than replacing it, because replacing one would drop the caller's
/// completion source and leave it waiting for an answer that can never come.
/// </remarks>
public sealed class DialogService : ObservableObject, IDialogService {
    /// <summary>
    /// Each waiting question keeps its own completion source, so every caller's task finishes in
    /// the order the questions were asked.
    /// </summary>
    private readonly Queue<(DialogRequest Request, TaskCompletionSource<bool> Completion)> _waiting = new();
    private DialogViewModel? _current;

    /// <summary>
    /// Records what was opened. Null in the tests.
    /// </summary>
    public ActionLogger? Logger { get; set; }

    /// <summary>The question being shown now, or null when none is.</summary>
    public DialogViewModel? Current {
        get => _current;
        private set {
            if (!SetProperty(ref _current, value)) {
                return;
            }
            OnPropertyChanged(nameof(HasDialog));
            OnPropertyChanged(nameof(HasNoDialog));
        }
    }

    /// <summary>True while a question is being shown, for the scrim.</summary>
    public bool HasDialog => Current is not null;

    /// <summary>
    /// True when no question is being shown, for the content underneath the
    /// scrim.
    /// </summary>
    public bool HasNoDialog => Current is null;

    /// <summary>Shows the question and completes when it is answered.</summary>
    public Task<bool> ConfirmAsync(DialogRequest request) {
        // Continuations run asynchronously, so a caller's code after the await does not run inside
        // Close before the next question is shown.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (Current is null) {
            Show(request, completion);
        } else {
            _waiting.Enqueue((request, completion));
        }
        return completion.Task;
    }

    private void Show(DialogRequest request, TaskCompletionSource<bool> completion) {
        Current = new DialogViewModel(request, confirmed => Close(completion, confirmed));
    }

    private void Close(TaskCompletionSource<bool> completion, bool confirmed) {
        // Cleared before the result is set, so a caller that asks again straight away sees no
        // question on screen and is shown at once rather than queued behind a question that has
        // just closed.
        Current = null;
        completion.TrySetResult(confirmed);
        if (_waiting.Count > 0) {
            var (nextRequest, nextCompletion) = _waiting.Dequeue();
            Show(nextRequest, nextCompletion);
        }
    }

    /// <summary>Shows a notice and removes it after a set time.</summary>
    public void Notify(string message, NoticeTone tone = NoticeTone.Info) {
        ToastViewModel? toast = null;
        // The toast is declared before it is built so that its own close action can remove it.
        toast = new ToastViewModel(message, tone, () => Toasts.Remove(toast!));
        Toasts.Add(toast);

        // Three at a time, the oldest finite one going when a fourth arrives
        // to stay. One that stays open is only discarded when every notice
        // shown stays open.
        while (Toasts.Count > 3) {
            // With four finite notices, the oldest goes, which may be the one just added only if
            // every other one stays open.
            Toasts.Remove(Toasts.FirstOrDefault(t => !t.StaysOpen) ?? Toasts[0]);
        }

        if (toast.StaysOpen) {
            return;
            // Only going once there is a way to make it go.
        }

        // Each finite notice has its own timer, checked every seven seconds, so a hovered notice
        // goes on the first tick after the pointer leaves.
        var timer = new DispatcherTimer{ Interval = TimeSpan.FromSeconds(7) };
        timer.Tick += (_, _) => {
            if (toast.IsHovered) {
                return;
                // Reading a notice stops it going away under the pointer.
            }
            timer.Stop();
            Toasts.Remove(toast);
        };
        timer.Start();
    }

    /// <summary>The notices being shown, oldest first.</summary>
    public ObservableCollection<ToastViewModel> Toasts { get; } = new();

    /// <summary>Opens a web page in the signed-in person's browser, over HTTPS only.</summary>
    public void OpenWebPage(string url) {
        try {
            // Anything but an absolute https address is ignored without a notice.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var address) || address.Scheme != Uri.UriSchemeHttps) {
                return;
                // Checked here rather than trusted blindly.
            }

            if (!HandToUserShell(address.AbsoluteUri, "Opened a web page")) {
                Notify("Open this address in your browser: " + address.AbsoluteUri, NoticeTone.Info);
            }
        } catch (Exception ex) {
            Notify("Could not open the page: " + ex.Message, NoticeTone.Warning);
        }
    }

    /// <summary>
    /// Opens the file with the program Windows has for it, in the signed-in
    /// person's own desktop session.
    /// </summary>
    /// <remarks>
    /// Handed to <c>explorer.exe</c>, which passes it on to the shell that is
    /// already running for the signed-in person, so the file does not open
    /// with administrator rights.
    /// </remarks>
    public void OpenFile(string path) {
        try {
            if (!File.Exists(path)) {
                Notify("That file is no longer there.", NoticeTone.Warning);
                return;
            }

            // Quoted so a path with spaces reaches Explorer as one argument.
            if (!HandToUserShell("\"" + path + "\"", "Opened a file")) {
                Notify("The file is saved here. Open it from File Explorer: " + path, NoticeTone.Info);
            }
        } catch (Exception ex) {
            Notify("Could not open that file: " + ex.Message, NoticeTone.Warning);
        }
    }

    /// <summary>
    /// Hands the argument to <c>explorer.exe</c> so it opens in the signed-in
    /// person's desktop, and records what was asked for. Refuses when there is
    /// no desktop shell to receive it.
    /// </summary>
    private bool HandToUserShell(string explorerArgument, string what, bool recordArgument = true) {
        // Built from the Windows folder rather than the bare name, so the program is not found by
        // a search of the path.
        var launcher = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        // Recorded even when the hand-off is refused, so a problem report shows
        // what was asked for.
        var commandLine = recordArgument ? launcher + " " + explorerArgument
                                         : launcher + " (the folder is not recorded)";

        // A session without a desktop shell has nothing to receive the request.
        if (GetShellWindow() == IntPtr.Zero) {
            Logger?.Action(what + ": not opened", "app", commandLine,
                "the Windows desktop is not running, so nothing was started and the address was shown instead");
            return false;
        }

        // UseShellExecute is false, so explorer.exe itself is started with the argument, and the
        // argument goes to the shell already running.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo{
            FileName = launcher,
            Arguments = explorerArgument,
            UseShellExecute = false
        });
        Logger?.Action(what, "app", commandLine, "handed to the signed-in person's desktop, so it opens without administrator rights");
        return true;
    }

    /// <summary>
    /// Opens the Settings page the uri names in the signed-in person's desktop,
    /// after checking it against <see cref="SettingsPages.IsAllowed"/>.
    /// </summary>
    public void OpenSettingsPage(string uri) {
        try {
            if (!SettingsPages.IsAllowed(uri)) {
                return;
                // Never opened: it is not one of the allowed pages.
            }

            // Explorer opens the address itself.
            if (!HandToUserShell(uri, "Opened a Settings page")) {
                Notify(SettingsPages.Directions(uri), NoticeTone.Info);
            }
        } catch (Exception ex) {
            Notify("Could not open Settings: " + ex.Message, NoticeTone.Warning);
        }
    }

    /// <summary>
    /// Hands one of the maker's applications to the signed-in person's desktop,
    /// through the same helper the settings pages use, so a window that holds
    /// administrator rights never starts them as it.
    /// </summary>
    /// <remarks>
    /// Starting a Store app uses its identity and starting a program uses its
    /// file path. A program is checked against the Program Files folders
    /// before it is handed over, so a file somewhere else cannot be named
    /// through it.
    /// </remarks>
    public void OpenMakerApp(Core.Platform.MakerApp app) {
        try {
            string argument;
            // The target is used as a Store app only when it passes the AUMID check, so no other
            // text reaches the shell:AppsFolder address.
            if (app.Kind == Core.Platform.MakerAppKind.StoreApp && Core.Platform.MakerApps.IsAumid(app.Target)) {
                argument = "shell:AppsFolder\\" + app.Target;
            } else if (app.Kind == Core.Platform.MakerAppKind.Program && File.Exists(app.Target) && IsUnderProgramFiles(app.Target)) {
                argument = "\"" + app.Target + "\"";
            } else {
                // Removed since it was found, or not where Windows keeps
                // programs.
                Notify(app.Name + " could not be found. Open it from the Start menu.", NoticeTone.Info);
                return;
            }

            if (!HandToUserShell(argument, "Opened " + app.Name)) {
                Notify("Open " + app.Name + " from the Start menu.", NoticeTone.Info);
            }
        } catch (Exception ex) {
            Notify("Could not open " + app.Name + ": " + ex.Message, NoticeTone.Warning);
        }
    }

    /// <summary>
    /// Refuses a path that is not inside a Program Files folder, because
    /// Explorer starts whatever file it is given.
    /// </summary>
    private static bool IsUnderProgramFiles(string path) {
        // The path is made full first, so ".." parts cannot lead out of Program Files while the
        // text still starts with it.
        var full = Path.GetFullPath(path);
        return new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath)
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Any(folder => full.StartsWith(Path.TrimEndingDirectorySeparator(folder!)
                                           + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Shows the one file selected in its folder, handed to the signed-in
    /// person's own desktop like OpenFile.
    /// </summary>
    public void ShowFileInFolder(string filePath) {
        try {
            if (!File.Exists(filePath)) {
                Notify("That file is no longer there.", NoticeTone.Warning);
                return;
            }

            // Explorer's own convention for showing a file: <c>/select,"path"</c>.
            if (!HandToUserShell("/select,\"" + filePath + "\"", "Showed a file in its folder")) {
                Notify("The file is here. Open its folder in File Explorer: " + filePath, NoticeTone.Info);
            }
        } catch (Exception ex) {
            Notify("Could not open that folder: " + ex.Message, NoticeTone.Warning);
        }
    }

    /// <summary>
    /// Opens a path in the signed-in person's own window: the folder itself,
    /// or the parent of a file with that file selected, and says so when
    /// neither is there.
    /// </summary>
    /// <param name="path">
    /// A folder (shown itself) or a file to select inside its parent.
    /// </param>
    public void ShowInFileExplorer(string path) {
        try {
            string argument;
            if (Directory.Exists(path)) {
                string trimmed = Path.TrimEndingDirectorySeparator(path);
                // A drive root keeps its backslash and goes unquoted, because a
                // backslash before the closing quote would be read as escaping
                // it. Everything else is quoted so a comma or a space inside the
                // path stays part of it.
                argument = trimmed.EndsWith('\\') ? trimmed : "\"" + trimmed + "\"";
            } else if (File.Exists(path)) {
                argument = "/select,\"" + path + "\"";
            } else {
                Notify("That is no longer there. It may have been moved or deleted since the check.",
                    NoticeTone.Warning);
                return;
            }

            // The path itself is not recorded: a folder outside the shop's own
            // may carry words the report should not copy out.
            if (!HandToUserShell(argument, "Opened File Explorer from What's Taking Up Space",
                    recordArgument: false)) {
                Notify("Open File Explorer and go to: " + path, NoticeTone.Info);
            }
        } catch (Exception ex) when (ex is
            IOException or UnauthorizedAccessException or
            System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Notify("Could not open File Explorer there.", NoticeTone.Warning);
        }
    }

    /// <summary>
    /// Opens the folder in the signed-in person's own window, creating it
    /// first when it is not there yet.
    /// </summary>
    public void OpenFolder(string path) {
        try {
            if (!Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }

            // Quoted as a single argument so a path with spaces reaches
            // Explorer whole.
            if (!HandToUserShell('"' + Path.TrimEndingDirectorySeparator(path) + '"', "Opened a folder")) {
                Notify("Open this folder in File Explorer: " + path, NoticeTone.Info);
            }
        } catch (Exception ex) {
            Notify("Could not open that folder: " + ex.Message, NoticeTone.Warning);
        }
    }

    /// <summary>The desktop shell's window, or zero when no shell is running.</summary>
    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();
}
