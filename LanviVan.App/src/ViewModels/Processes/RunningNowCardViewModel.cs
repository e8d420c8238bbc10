using System.ComponentModel;
using LanviVan.App.ViewModels.Pages;
using LanviVan.Core.Platform;
using LanviVan.Core.Processes;

namespace LanviVan.App.ViewModels.Processes;

/// <summary>
/// The small card on Speed up that samples what is running every few seconds, and only while the
/// page is the one on show.
/// <para>
/// Sampling CPU needs two samples (<see cref="ProcessSampler"/>'s contract), so this one runs a
/// short repeating loop and says "Measuring" until the second sample has arrived. It cancels when
/// the page moves on, so the tool is not slowing the machine down to watch it.
/// </para>
/// </summary>
public sealed class RunningNowCardViewModel : ObservableObject
{
    /// <summary>
    /// Five seconds between samples once the first two have arrived. Each CPU reading is measured
    /// against the one before it.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// This caps both lists at three rows.
    /// </summary>
    private const int Top = 3;

    private readonly ProcessSampler _sampler;
    private readonly MainViewModel _shell;
    private readonly Preferences _preferences;

    public RunningNowCardViewModel(ProcessSampler sampler, MainViewModel shell, Preferences preferences)
    {
        _sampler = sampler;
        _shell = shell;
        _preferences = preferences;

        SeeEverythingCommand = new RelayCommand(_ => shell.ShowWhatsRunning(), _ => preferences.TechnicianMode);

        shell.PropertyChanged += OnShellChanged;
        preferences.PropertyChanged += (_, e) =>
        {
            // Technician mode changes whether the link appears, which the binding cannot do for
            // itself since the label is otherwise in the same text either way.
            if (e.PropertyName != nameof(Preferences.TechnicianMode))
            {
                return;
            }

            OnPropertyChanged(nameof(ShowSeeEverything));
            SeeEverythingCommand.RaiseCanExecuteChanged();
        };
    }

    /// <summary>Opens What is running now. Shown only in technician mode, like the other link to it.</summary>
    public RelayCommand SeeEverythingCommand { get; }

    public bool ShowSeeEverything => _preferences.TechnicianMode;

    /// <summary>Up to three short lines, already in the words to show.</summary>
    public IReadOnlyList<string> CpuLines { get => _cpuLines; private set => SetProperty(ref _cpuLines, value); }
    public IReadOnlyList<string> MemoryLines { get => _memoryLines; private set => SetProperty(ref _memoryLines, value); }

    /// <summary>The first line of the card, which the screen reader should read before the lists.</summary>
    public string CpuSummary { get => _cpuSummary; private set => SetProperty(ref _cpuSummary, value); }

    private IReadOnlyList<string> _cpuLines = Array.Empty<string>();
    private IReadOnlyList<string> _memoryLines = Array.Empty<string>();
    private string _cpuSummary = "Measuring";
    private CancellationTokenSource? _loop;

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.CurrentPage))
        {
            return;
        }

        // Only while Speed up is on show. Watching the machine is what the page is about; running
        // a sampler every few seconds from the Home page behind a Today report would be work no
        // one asked for.
        if (_shell.CurrentPage is SpeedUpPageViewModel)
        {
            Start();
        }
        else
        {
            Stop();
        }
    }

    private void Start()
    {
        // This guards against a second loop. Two page changes that both land on Speed up must not
        // start two samplers that write to the same lines.
        if (_loop is not null)
        {
            return;
        }

        _loop = new CancellationTokenSource();
        _ = RunAsync(_loop.Token);
    }

    private void Stop()
    {
        // The loop sees cancellation at its next await and ends there. The field is cleared
        // straight away, so a later Start makes a fresh source and never reuses the cancelled one.
        _loop?.Cancel();
        _loop = null;
    }

    private async Task RunAsync(CancellationToken token)
    {
        // The reads run on the thread pool, because the sampler ends in I/O classes that are
        // deliberately allowed to block. The loop's own awaiting stays on the dispatcher.
        try
        {
            // The first capture only primes CPU. It is shown at once so memory lines appear
            // without waiting, while the CPU summary stays on "Measuring".
            var snapshot = await Task.Run(() => _sampler.Capture(ProcessCaptureOptions.Light, token), token);
            Show(snapshot);
            // This is a short pause so the second sample arrives after one second rather than
            // after the full interval.
            await Task.Delay(TimeSpan.FromSeconds(1), token);

            PeriodicTimer? timer = new(Interval);
            try
            {
                while (true)
                {
                    // A minimized window skips the capture but keeps ticking, so sampling resumes
                    // within one interval of the window coming back.
                    if (!_shell.IsWindowMinimized)
                    {
                        // Light reads rather than Detail: this runs every few seconds, which is
                        // the thing the cheaper read exists for. The card only ever shows how much
                        // memory an app is using, so none of the others would be read from here.
                        snapshot = await Task.Run(() => _sampler.Capture(ProcessCaptureOptions.Light, token), token);
                        Show(snapshot);
                    }

                    // WaitForNextTickAsync returns false only once the timer is disposed.
                    // Cancellation throws instead, and that is caught below.
                    if (!await timer.WaitForNextTickAsync(token))
                    {
                        break;
                    }
                }
            }
            finally
            {
                timer.Dispose();
            }
        }
        catch (OperationCanceledException)
        {
            // The user moved off the page.
        }
        catch (Exception)
        {
            // A row of numbers that does not appear is not worth more than a quiet fallback line.
            CpuSummary = "Brightfix could not see what is running right now.";
            // Clearing the field lets a later return to Speed up start the loop again after a
            // failure.
            _loop = null;
        }
    }

    private void Show(ProcessSnapshot snapshot)
    {
        MemoryLines = ProcessWording.TopApps(snapshot, byCpu: false, count: Top)
            .Select(a => ProcessWording.CardLine(a, byCpu: false)).ToList();

        // Without a CPU reading, the lines from the last good sample are kept and only the summary
        // falls back.
        if (!snapshot.HasCpu)
        {
            CpuSummary = "Measuring";
            return;
        }

        var total = snapshot.TotalCpuPercent;
        // The thresholds run as follows: under 15 is free, 15 up to 60 is fairly busy, and 60 and
        // above is very busy. For example, 14.9 reads as free and 60.0 as very busy.
        CpuSummary = total < 15
            ? "The processor is mostly free right now."
            : total < 60
                ? "The processor is fairly busy right now."
                : "The processor is very busy right now.";

        CpuLines = ProcessWording.TopApps(snapshot, byCpu: true, count: Top)
            .Where(a => a.CpuPercent >= 0.1)
            .Select(a => ProcessWording.CardLine(a, byCpu: true))
            .ToList();
    }
}
