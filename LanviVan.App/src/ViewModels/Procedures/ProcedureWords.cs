using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Procedures;

namespace LanviVan.App.ViewModels.Procedures;

/// <summary>Small wording helpers shared across the Procedures screens.</summary>
public static class ProcedureWords
{
    // ---------------------------------------------------------------- steps

    /// <summary>What a step chooses, as one line a Medium-skill reader can follow.</summary>
    public static string Selection(ProcedureStep step)
    {
        // The order of the arms matters. An empty Match list means "one kind" only for selections
        // that are not OnlyCheck or AllChecks. Otherwise up to three quoted words are listed.
        var text = step.Selection switch
        {
            ChangeSelection.OnlyCheck => "Only looks",
            ChangeSelection.AllChecks => "Does what the tool suggests",
            _ when step.Match.Count == 0 => "Does the changes of one kind",
            _ => "Does the changes that mention " + Words.List(
                    step.Match.Select(w => "\"" + w + "\"").ToList(), 3),
        };

        // Suffixes are added in a fixed order, risk then failure. Each one is a clause that starts
        // with a comma, so both together read as one sentence.
        if (step.IncludeHighRisk)
        {
            text += ", careful changes included";
        }

        if (step.OnFailure == StepFailure.Stop)
        {
            text += ", stops the procedure if it does not finish";
        }

        return text;
    }

    /// <summary>"1 step" / "3 steps", in full, for the place a count is a word and not a gate.</summary>
    public static string StepCount(int count) => Words.Count(count, "step", "steps");
}

/// <summary>One procedure in the library list.</summary>
public sealed class ProcedureListItemViewModel
{
    public ProcedureListItemViewModel(
        Procedure procedure,
        IReadOnlySet<string> registered,
        RelayCommand run,
        RelayCommand copy,
        RelayCommand edit,
        RelayCommand delete)
    {
        Procedure = procedure;
        RunCommand = run;
        CopyCommand = copy;
        EditCommand = edit;
        DeleteCommand = delete;

        // A step that names a module this version does not have is a step that will be skipped,
        // so it is said here, in one line, rather than found out from the plan.
        var missing = procedure.Steps
            .Select(s => s.ModuleId)
            .Where(id => !registered.Contains(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An empty string, not null, is what HasMissing tests by length.
        MissingText = missing.Count == 0
            ? string.Empty
            : "Not in this version, so skipped: " + Words.List(missing, 4) + ".";
    }

    public Procedure Procedure { get; }

    public string Name => Procedure.Name;

    /// <summary>Empty when the procedure has none, so the screen hides the line rather than padding it.</summary>
    public string Description => Procedure.Description;
    public bool HasDescription => !string.IsNullOrWhiteSpace(Procedure.Description);

    public bool IsBuiltIn => Procedure.IsBuiltIn;
    public bool IsSaved => !Procedure.IsBuiltIn;

    /// <summary>"Built in" or "Saved", the same pill the Help and Settings pages use for a label.</summary>
    public string KindText => Procedure.IsBuiltIn ? "Built in" : "Saved";
    public string KindTone => Procedure.IsBuiltIn ? "Info" : "Good";
    public string StepsText => ProcedureWords.StepCount(Procedure.Steps.Count);

    public string MissingText { get; }
    public bool HasMissing => MissingText.Length > 0;

    public RelayCommand RunCommand { get; }
    public RelayCommand CopyCommand { get; }
    public RelayCommand EditCommand { get; }
    public RelayCommand DeleteCommand { get; }

    public string RunName => "Check and run " + Name;
    public string CopyName => "Copy " + Name;
    public string EditName => "Edit " + Name;
    public string DeleteName => "Delete " + Name;
}

/// <summary>One planned change, with the ticking turned into a property the list can bind to.</summary>
public sealed class PlanItemViewModel : ObservableObject
{
    public PlanItemViewModel(PlannedItem item)
    {
        Item = item;
        // A change on the model raises both marks and then this row's own event. The step above
        // listens to that event to recount its ticked total.
        item.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(IsTicked));
            OnPropertyChanged(nameof(IsConfirmed));
            Changed?.Invoke(this, EventArgs.Empty);
        };
    }

    public PlannedItem Item { get; }

    public string Description => Item.Change.Description;
    public string Target => Item.Change.Target;
    public bool HasTarget => !string.IsNullOrWhiteSpace(Item.Change.Target);

    /// <summary>
    /// Zero or negative sizes show no text instead of "0 bytes".
    /// </summary>
    public string SizeText => Item.Change.BytesReclaimed > 0
        ? ByteSize.Format(Item.Change.BytesReclaimed)
        : string.Empty;

    public bool IsCareful => Item.Risk == RiskLevel.High;
    public bool NeedsConfirmation => Item.NeedsConfirmation;

    /// <summary>
    /// What the check mark is asking about, when this is not simply recommended. Said here, on the
    /// row, because the card that asks a second time relies on the row saying what it is asking.
    /// </summary>
    public string NoteText
    {
        get
        {
            // Rows that need no confirmation get an empty note, which HasNote turns into a hidden
            // line.
            if (!Item.NeedsConfirmation)
            {
                return string.Empty;
            }

            return Item.Risk == RiskLevel.High
                ? "Careful. You confirm this on its own before the run starts."
                : "Asks first. You confirm this on its own before the run starts.";
        }
    }

    public bool HasNote => NoteText.Length > 0;

    /// <summary>The check mark on its own. Recommended and wanted come from the step, not here.</summary>
    public bool IsTicked
    {
        get => Item.Ticked;
        set => Item.Ticked = value;
    }

    /// <summary>Whether this row has been confirmed on the Confirm card.</summary>
    public bool IsConfirmed
    {
        get => Item.Confirmed;
        set => Item.Confirmed = value;
    }

    /// <summary>What the Confirm card names this row as, for the screen reader to read back.</summary>
    public string ConfirmationText => Item.ConfirmationText;

    public event EventHandler? Changed;
}

/// <summary>One step of a plan, expandable to its changes.</summary>
public sealed class PlanStepViewModel : ObservableObject
{
    private bool _isExpanded;

    public PlanStepViewModel(PlannedStep step)
    {
        Step = step;
        // The row view models are built once, here. The Items list is fixed for the life of the
        // step, which the commands' can-execute checks rely on.
        Items = step.Items.Select(i => new PlanItemViewModel(i)).ToList();

        foreach (var item in Items)
        {
            item.Changed += (_, _) =>
            {
                Refresh();
            };
        }

        ToggleCommand = new RelayCommand(_ => IsExpanded = !IsExpanded, _ => Items.Count > 0);
        TickSuggestedCommand = new RelayCommand(_ =>
        {
            foreach (var i in Items)
            {
                // This restores each row to what the procedure itself chose. It is not the same as
                // ticking everything.
                i.IsTicked = i.Item.TickedByProcedure;
            }
        }, _ => Items.Count > 0);
        UntickAllCommand = new RelayCommand(_ =>
        {
            foreach (var i in Items)
            {
                i.IsTicked = false;
            }
        }, _ => Items.Count > 0);
    }

    public PlannedStep Step { get; }
    public IReadOnlyList<PlanItemViewModel> Items { get; }
    public bool HasItems => Items.Count > 0;

    public string Title => $"{Step.Number}. {Step.Name}";

    public string SelectionText => ProcedureWords.Selection(Step.Step);

    /// <summary>
    /// The tool's own count of what it found for this step, when it looked. Empty when it could
    /// not look, because the reason line says that and a count of zero would say it twice and
    /// wrongly.
    /// </summary>
    public string SummaryText => Step.Analysis?.BlockedReason is null ? Step.Analysis?.Summary ?? string.Empty : string.Empty;

    public bool HasSummary => SummaryText.Length > 0;

    /// <summary>
    /// Why the step was skipped, or why nothing that was asked for is ready. Null once the step
    /// was checked.
    /// </summary>
    public string ReasonText
    {
        get
        {
            // A checked step never shows a reason, whatever its status.
            if (Step.WasChecked)
            {
                return null;
            }

            return Step.Status switch
            {
                StepPlanStatus.NeedsRestart when Step.Step.OnFailure == StepFailure.Stop => Step.Reason + " The procedure stops at this step.",
                StepPlanStatus.NeedsRestart => Step.Reason + " This step will be skipped.",
                StepPlanStatus.NothingReady when Step.Step.OnFailure == StepFailure.Stop => Step.Reason + " The procedure stops at this step.",
                StepPlanStatus.NothingReady => Step.Reason,
                _ => Step.Reason,
            };
        }
    }

    public bool HasReason => !string.IsNullOrWhiteSpace(ReasonText);

    /// <summary>How the step stands, in a word that does not lie about it.</summary>
    public string StatusText => Step.Status switch
    {
        StepPlanStatus.NothingSuggested or StepPlanStatus.Unavailable => "Skipped",
        StepPlanStatus.NeedsRestart => "Needs a restart",
        StepPlanStatus.NothingReady => "Could not check",
        _ => Step.WillChange ? "Will make changes" : "Only looks",
    };

    public string StatusTone => Step.Status switch
    {
        StepPlanStatus.NothingSuggested or StepPlanStatus.Unavailable => "Info",
        StepPlanStatus.NeedsRestart or StepPlanStatus.NothingReady => "Warning",
        _ => Step.WillChange ? "Good" : "Info",
    };

    /// <summary>How many of this step's changes the mark currently covers, out of all of them.</summary>
    public string TickedText
    {
        get
        {
            // Unchecked or empty steps show no count. That keeps a "0 of 0" from appearing next to
            // a reason line.
            if (!Step.WasChecked || Items.Count == 0)
            {
                return string.Empty;
            }

            // The numerator comes from the planned step's own Ticked list, not from counting the
            // row marks. It only stays in step with the rows if the model updates that list when a
            // mark moves.
            var ticked = Step.Ticked.Count;
            var size = Step.BytesToClear > 0 ? ", " + ByteSize.Format(Step.BytesToClear) : string.Empty;
            // For example, with 2 ticked out of 5 rows and some bytes to clear, this reads "2 of 5
            // changes ticked, " followed by the formatted size.
            return $"{ticked} of {Words.Count(Items.Count, "change", "changes")} ticked{size}";
        }
    }

    public bool HasTickedText => TickedText.Length > 0;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // ExpandText and ExpandName are raised only when the value really changed.
            if (SetProperty(ref _isExpanded, value))
            {
                OnPropertyChanged(nameof(ExpandText));
                OnPropertyChanged(nameof(ExpandName));
            }
        }
    }

    public string ExpandText => IsExpanded ? "Hide the changes" : "Show the changes";
    public string ExpandName => $"{ExpandText} for step {Step.Number}, {Step.Name}";

    public RelayCommand ToggleCommand { get; }
    public RelayCommand TickSuggestedCommand { get; }
    public RelayCommand UntickAllCommand { get; }

    public string TickSuggestedName => $"Tick what the procedure picked for step {Step.Number}";
    public string UntickAllName => $"Untick everything in step {Step.Number}";

    /// <summary>The mark moved on one of this step's changes, so the step's summary of it needs saying again.</summary>
    public event EventHandler? TicksChanged;

    private void Refresh()
    {
        OnPropertyChanged(nameof(TickedText));
        OnPropertyChanged(nameof(HasTickedText));
        // Status is raised again because WillChange can depend on the marks, so unticking
        // everything can turn "Will make changes" into "Only looks".
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusTone));
        TicksChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>One step's part of the Confirm card, with the changes of that step alongside it.</summary>
public sealed class ConsentSectionViewModel
{
    public ConsentSectionViewModel(ConsentSection section, IReadOnlyList<PlanItemViewModel> items)
    {
        // This wording differs from the plan's "1. Name" title, because here the heading stands on
        // its own.
        Title = $"Step {section.Step.Number}: {section.Step.Name}";
        Paragraphs = section.Paragraphs;
        Items = items;
    }

    public string Title { get; }
    public IReadOnlyList<string> Paragraphs { get; }
    public IReadOnlyList<PlanItemViewModel> Items { get; }
}

/// <summary>One line of the plan on the Run card.</summary>
public sealed record RunLineViewModel(string Title, string Detail);

/// <summary>One step as the Run card shows it while the procedure is running.</summary>
public sealed class RunStepViewModel : ObservableObject
{
    private string _statusText;
    private string _tone = "Info";
    private string _summary = string.Empty;

    public RunStepViewModel(PlannedStep step)
    {
        Number = step.Number;
        Name = step.Name;
        Title = $"{step.Number}. {step.Name}";
        // Each step begins as Waiting with an Info tone, until MarkRunning or Show replaces both.
        _statusText = "Waiting";
    }

    public int Number { get; }
    public string Name { get; }
    public string Title { get; }

    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public string Tone { get => _tone; private set => SetProperty(ref _tone, value); }
    public string Summary
    {
        get => _summary;
        private set
        {
            if (SetProperty(ref _summary, value))
            {
                OnPropertyChanged(nameof(HasSummary));
            }
        }
    }

    public bool HasSummary => Summary.Length > 0;

    /// <summary>Says which step is going now, which for a run that is minutes long is the whole point of the progress line.</summary>
    public void MarkRunning()
    {
        StatusText = "Running now";
        Tone = "Accent";
    }

    public void Show(ProcedureStepOutcome outcome)
    {
        // Status values not named here read as "Not run". Only Done is shown in a Good tone.
        StatusText = outcome.Status switch
        {
            StepRunStatus.Done => "Done",
            StepRunStatus.Checked => "Checked",
            StepRunStatus.NothingLeft => "Nothing left to do",
            StepRunStatus.Skipped => "Skipped",
            StepRunStatus.NeedsRestart => "Needs a restart",
            StepRunStatus.Stopped => "Did not finish",
            _ => "Not run",
        };

        Tone = outcome.Status switch
        {
            StepRunStatus.Done => "Good",
            StepRunStatus.NeedsRestart or StepRunStatus.Stopped => "Warning",
            _ => "Info",
        };

        Summary = outcome.Summary;
    }
}
