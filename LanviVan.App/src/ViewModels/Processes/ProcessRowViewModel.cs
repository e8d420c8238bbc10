using System.Globalization;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Processes;

namespace LanviVan.App.ViewModels.Processes;

/// <summary>
/// One row of the process list, in the words the list speaks.
///
/// The row holds the whole <see cref="ProcessInfo"/> rather than a copy of it,
/// so the panel on the right can always show the full record without anything
/// being drawn in twice.
/// </summary>
public sealed class ProcessRowViewModel : ObservableObject
{
    private ProcessInfo _info;
    private double _indent;
    private string _friendly = string.Empty;
    private string _cpuText = string.Empty;
    private string _memoryText = string.Empty;
    private string _ioText = string.Empty;
    private string _publisher = string.Empty;
    private string _flagText = string.Empty;
    private string _flagTone = "Quiet";
    private string _spokenName = string.Empty;

    public ProcessRowViewModel(ProcessInfo info)
    {
        Key = info.Key;
        Pid = info.Pid;
        Name = info.Name;
        PidText = info.Pid.ToString(CultureInfo.CurrentCulture);

        // The field must be set before Update runs, because Update reads Name and PidText, and
        // both are fixed here.
        _info = info;
        Update(info);
    }

    /// <summary>Pid plus start time. What the selection is tied to, so it
    /// follows the one process through a refresh instead of the visual row.</summary>
    public ProcessKey Key { get; }
    public int Pid { get; }
    public string Name { get; }
    public string PidText { get; }

    public ProcessInfo Info => _info;

    /// <summary>
    /// The numbers the column header menu sorts by. Named properties, not a
    /// reflected path, because the trim normally removes what a path would need.
    /// </summary>
    public double CpuValue { get; private set; }
    public long MemoryValue { get; private set; }
    public double IoValue { get; private set; }

    /// <summary>What Windows calls it, when that differs from the file name.</summary>
    public string Friendly
    {
        get => _friendly;
        private set { if (SetProperty(ref _friendly, value)) OnPropertyChanged(nameof(HasFriendly)); }
    }

    public bool HasFriendly => !string.IsNullOrEmpty(Friendly);

    public string CpuText { get => _cpuText; private set => SetProperty(ref _cpuText, value); }
    public string MemoryText { get => _memoryText; private set => SetProperty(ref _memoryText, value); }
    public string IoText { get => _ioText; private set => SetProperty(ref _ioText, value); }

    public string Publisher { get => _publisher; private set => SetProperty(ref _publisher, value); }

    public string FlagText
    {
        get => _flagText;
        private set { if (SetProperty(ref _flagText, value)) OnPropertyChanged(nameof(HasFlag)); }
    }

    public bool HasFlag => FlagText.Length > 0;
    public string FlagTone { get => _flagTone; private set => SetProperty(ref _flagTone, value); }

    /// <summary>How far the name is pushed in, for the process tree. Zero on the
    /// short view.</summary>
    public double Indent { get => _indent; set => SetProperty(ref _indent, value); }

    /// <summary>The one line a screen reader is given for the whole row, so it
    /// reads as one item instead of stopping on every cell in turn.</summary>
    public string SpokenName { get => _spokenName; private set => SetProperty(ref _spokenName, value); }

    /// <summary>
    /// Runs on every refresh for the same process. Key, Pid, Name and PidText stay as the
    /// constructor set them.
    /// </summary>
    public void Update(ProcessInfo info)
    {
        _info = info;

        // A CPU figure not yet measured sorts as 0, and so does a missing read or write rate. This
        // keeps the sort values numeric.
        CpuValue = info.CpuPercent ?? 0d;
        MemoryValue = info.Raw.PrivateWorkingSet;
        IoValue = (info.ReadRate ?? 0) + (info.WriteRate ?? 0);

        var friendly = ProcessWording.FriendlyName(info);
        // The friendly name is left empty when it only repeats the file name, compared ignoring
        // case. That keeps HasFriendly false and keeps it out of the spoken line.
        Friendly = friendly.Equals(ProcessWording.Stem(info.Name), StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : friendly;

        CpuText = ProcessWording.CpuText(info.CpuPercent);
        MemoryText = ByteSize.Format(info.Raw.PrivateWorkingSet);
        // Empty until the read rate exists, so the column stays blank while it is still measuring
        // rather than showing a zero.
        IoText = info.ReadRate is null ? string.Empty : ProcessWording.RateText(IoValue);

        Publisher = info.Pid is 0 or 4 ? "Windows" : ProcessWording.Publisher(info);

        // The row shows only the first flag's reason. The detail panel lists them all.
        FlagText = info.Flags.Count > 0 ? info.Flags[0].Reason : string.Empty;
        FlagTone = info.FlagSeverity switch
        {
            FindingSeverity.Security => "Problem",
            FindingSeverity.Attention => "Warning",
            _ => "Quiet"
        };

        // Built after Friendly, CpuText and FlagText have been set, because it reads HasFriendly
        // and HasFlag from them. Moving it earlier would speak the previous refresh's values.
        var spoken = $"{Name}{(HasFriendly ? ", " + Friendly : string.Empty)}, process {PidText}, " +
                     $"processor {(CpuText.Length > 0 ? CpuText : "measuring")}, memory {MemoryText}";
        SpokenName = HasFlag ? spoken + ". Worth a look: " + FlagText : spoken;
    }
}
