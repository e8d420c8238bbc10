using System.Collections.ObjectModel;
using System.Globalization;
using LanviVan.Core.Platform;
using LanviVan.Core.Processes;

namespace LanviVan.App.ViewModels.Processes;

/// <param name="Label">What the row talks about.</param>
/// <param name="Value">The plain-words answer.</param>
public sealed record FactLine(string Label, string Value);

/// <summary>
/// What the right-hand panel says about the process you picked.
///
/// It fills in twice. The first time from the row already on screen, so there
/// is no wait. Then from a fresh look, which brings the things only worth
/// asking about one process at a time: who it reports to, its services, its
/// network, and so on.
///
/// Each list lives for the life of the panel. The second look repaints them
/// rather than replacing them, so the screen reader reads the change in place
/// instead of Narrator announcing each list being torn out and rebuilt.
/// </summary>
public sealed class ProcessDetailsViewModel : ObservableObject
{
    /// <summary>
    /// Caps the connection list so a busy process cannot flood the panel or the screen reader.
    /// Anything past it is only counted, in ConnectionsNote.
    /// </summary>
    private const int MaxConnections = 40;

    private string _title = "Pick a process";
    private string _subtitle = "Select a row to see what it is, who made it, what started it and what it is connected to.";
    private bool _hasProcess;
    private string _flagTone = "Warning";
    private string _connectionsNote = string.Empty;

    public string Title { get => _title; private set => SetProperty(ref _title, value); }
    public string Subtitle { get => _subtitle; private set => SetProperty(ref _subtitle, value); }
    public bool HasProcess { get => _hasProcess; private set => SetProperty(ref _hasProcess, value); }
    public string FlagTone { get => _flagTone; private set => SetProperty(ref _flagTone, value); }
    public string ConnectionsNote { get => _connectionsNote; private set => SetProperty(ref _connectionsNote, value); }

    /// <summary>The plain facts about the process, in everyday words.</summary>
    public ObservableCollection<FactLine> Facts { get; } = new ObservableCollection<FactLine>();

    /// <summary>The same, for the technical reader.</summary>
    public ObservableCollection<FactLine> TechFacts { get; } = new ObservableCollection<FactLine>();

    public ObservableCollection<string> Flags { get; } = new ObservableCollection<string>();
    public ObservableCollection<string> ParentChain { get; } = new ObservableCollection<string>();
    public ObservableCollection<string> Services { get; } = new ObservableCollection<string>();
    public ObservableCollection<string> Connections { get; } = new ObservableCollection<string>();

    public bool HasFlags => Flags.Count > 0;
    public bool HasServices => Services.Count > 0;
    public bool HasConnections => Connections.Count > 0;

    public void Clear()
    {
        Title = "Pick a process";
        Subtitle = "Select a row to see what it is, who made it, what started it and what it is connected to.";
        HasProcess = false;
        // Clear empties the lists in place rather than swapping them for new ones, so the bindings
        // stay on the same collections for the panel's life.
        foreach (var list in new[] { Facts, TechFacts }) list.Clear();
        foreach (var list in new[] { Flags, ParentChain, Services, Connections }) list.Clear();
        ConnectionsNote = string.Empty;
        // The Has properties are computed from the lists, so nothing announces them by itself.
        // They have to be raised after every change to the lists.
        RaiseLists();
    }

    /// <summary>The row had closed between the refreshes. Say so plainly rather
    /// than clearing the panel to nothing.</summary>
    public void ShowClosed(ProcessInfo info)
    {
        Title = ProcessWording.Label(info);
        Subtitle = "This process has closed. Pick another row.";
        // Title and Subtitle change, but the lists keep the last look at the process. HasProcess
        // going false is what hides them.
        HasProcess = false;
    }

    /// <summary>
    /// Fill the panel in. The same call serves both the instant first look
    /// (<paramref name="snapshot"/> null) and the full one, because painting the
    /// two bits that did arrive is better than waiting for the whole.
    /// </summary>
    public void Show(ProcessInfo info, ProcessSnapshot? snapshot)
    {
        ArgumentNullException.ThrowIfNull(info);

        Title = ProcessWording.Label(info);
        var publisher = ProcessWording.Publisher(info);
        // Pid 0 and 4 get a fixed subtitle. Otherwise a publisher that is not yet known, or still
        // being checked, falls back to the signature wording.
        Subtitle = info.Pid == 0 || info.Pid == 4
            ? "Part of Windows."
            : publisher == "Unknown" || publisher == "Checking"
                ? ProcessWording.SignatureText(info)
                : "From " + publisher;
        HasProcess = true;
        // Only Security reads as a Problem. Every other severity reads as a Warning here, whereas
        // the row view shows a quiet tone when nothing is flagged.
        FlagTone = info.FlagSeverity == Core.Abstractions.FindingSeverity.Security ? "Problem" : "Warning";

        var culture = CultureInfo.CurrentCulture;
        var started = info.StartTime is { } t
            ? Words.When(t, DateTimeOffset.Now)
            : "When Windows started";

        // Disk and network keys off ReadRate alone. The write rate is formatted even when it is
        // null.
        Replace(Facts, new[]
        {
            new FactLine("Processor", info.CpuPercent is { } c ? ProcessWording.CpuText(c) : "Measuring"),
            new FactLine("Memory", ByteSize.Format(info.Raw.PrivateWorkingSet)),
            new FactLine("Disk and network", info.ReadRate is { } r
                ? "Reading " + ProcessWording.RateText(r) + ", writing " + ProcessWording.RateText(info.WriteRate)
                : "Measuring"),
            new FactLine("Who made it", ProcessWording.SignatureText(info)),
            new FactLine("Runs from", info.Path ?? "Windows did not say"),
            new FactLine("Started", started),
            new FactLine("Account", info.Identity.User ?? "Windows did not say")
        });

        Replace(TechFacts, new[]
        {
            new FactLine("Process number (PID)", info.Pid.ToString(culture)),
            new FactLine("Parent PID", info.ParentPid is { } ppid
                ? ppid.ToString(culture)
                : (info.Raw.ParentPid == 0 ? "None" : $"{info.Raw.ParentPid} (closed)")),
            new FactLine("Session", info.Raw.SessionId.ToString(culture)),
            new FactLine("Integrity level", ProcessRules.IntegrityText(info.Identity.Integrity)),
            new FactLine("Threads", info.Raw.ThreadCount.ToString(culture)),
            new FactLine("Handles", info.Raw.HandleCount.ToString(culture)),
            new FactLine("Private bytes", ByteSize.Format(info.Raw.PrivateBytes)),
            new FactLine("Working set", ByteSize.Format(info.Raw.WorkingSet)),
            new FactLine("Company", info.File.Company ?? "None given"),
            new FactLine("Description", info.File.Description ?? "None given"),
            new FactLine("Version", info.File.Version ?? "None given"),
            new FactLine("Critical to Windows", info.Identity.IsCritical is { } crit ? (crit ? "Yes" : "No") : "Windows did not say"),
            new FactLine("Command line", string.IsNullOrEmpty(info.Identity.CommandLine) ? "Windows did not say" : info.Identity.CommandLine)
        });

        Replace(Flags, info.Flags.Select(f => f.Reason).ToList());

        // The first entry of the chain is skipped and the rest are kept. With no snapshot, on the
        // first look, the list starts out empty.
        var chain = snapshot?.ParentChain(info).Skip(1)
            .Select(p => $"{ProcessWording.Label(p)}, process {p.Pid}").ToList() ?? new List<string>();
        // An empty chain still gets one sentence, so the section never reads as blank. Windows is
        // named as the starter when there is no parent pid, or when this is process 0 or 4.
        if (chain.Count == 0)
            chain.Add(info.Raw.ParentPid == 0 || info.Pid is 0 or 4
                ? "Started by Windows."
                : "The program that started it has closed.");
        Replace(ParentChain, chain);

        Replace(Services, info.Services
            .OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(s => s.DisplayName == s.Name ? s.Name : s.DisplayName + " (" + s.Name + ")")
            .ToList());

        // Internet ahead of local, because that is what gets a process in trouble.
        var sorted = info.Connections
            .OrderByDescending(x => x.IsExternal)
            .ThenBy(x => x.Protocol)
            .ThenBy(x => x.State == TcpConnectionState.Established ? 0
                      : x.State == TcpConnectionState.Listen ? 1 : 2)
            .ThenBy(x => x.LocalPort)
            .ToList();

        Replace(Connections, sorted.Take(MaxConnections).Select(ProcessWording.ConnectionText).ToList());
        // Counts the whole sorted list, not just what is shown. With 55 connections, 40 are shown
        // and the note says "And 15 more."
        ConnectionsNote = sorted.Count > MaxConnections
            ? $"And {sorted.Count - MaxConnections} more."
            : string.Empty;

        RaiseLists();
    }

    private void RaiseLists()
    {
        OnPropertyChanged(nameof(HasFlags));
        OnPropertyChanged(nameof(HasServices));
        OnPropertyChanged(nameof(HasConnections));
    }

    /// <summary>
    /// Change the collection only where it changed. A fresh second of samples
    /// usually changes nothing here at all, so the reader is not read the same
    /// page again every second.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> list, IReadOnlyList<T> items)
    {
        // Stops here when nothing changed, so the collection raises no change event at all.
        if (list.Count == items.Count && list.SequenceEqual(items)) return;

        // With the count unchanged, only the differing slots are set. Each set is its own replace
        // notification, so the rest of the list is left alone.
        if (list.Count == items.Count)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (!EqualityComparer<T>.Default.Equals(list[i], items[i])) list[i] = items[i];
            }
            return;
        }

        // A change in length falls back to a full rebuild. Matching items across a length change
        // is not attempted.
        list.Clear();
        foreach (var item in items) list.Add(item);
    }
}
