using System.Collections.ObjectModel;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Procedures;

namespace LanviVan.App.ViewModels.Procedures;

/// <summary>A tool that can be added to a procedure, shown by its name.</summary>
public sealed record ModuleChoiceViewModel(string Id, string Name, string RiskText)
{
    /// <summary>An honest name for the button that adds it.</summary>
    public string AddName => "Add a step for " + Name;
}

/// <summary>One option for what a step does, shown under an honest name.</summary>
public sealed record SelectionChoiceViewModel(ChangeSelection Value, string Label);

/// <summary>One step, editable.</summary>
public sealed class StepEditorViewModel : ObservableObject
{
    private readonly ChangeKind? _matchKind;
    private int _number;
    private SelectionChoiceViewModel _selected;
    private string _matchText;
    private bool _includeHighRisk;
    private bool _stopOnFailure;

    public StepEditorViewModel(ProcedureStep step, string name, bool isKnown,
        ProcedureEditorViewModel owner)
    {
        ModuleId = step.ModuleId;
        Name = name;
        IsKnown = isKnown;
        _matchKind = step.MatchKind;
        // First throws when the step's selection is not one of the three choices below, so every
        // ChangeSelection value a saved step can hold needs an entry there.
        _selected = Choices.First(c => c.Value == step.Selection);
        // Shown back as one comma list; ToStep splits it again, so a word containing a comma would
        // come back as two.
        _matchText = string.Join(", ", step.Match);
        _includeHighRisk = step.IncludeHighRisk;
        _stopOnFailure = step.OnFailure == StepFailure.Stop;

        // Can-execute reads the owner's live list, so it goes stale after any move or removal
        // until Renumber calls RefreshCommands.
        MoveUpCommand = new RelayCommand(_ => owner.Move(this, -1),
            _ => owner.Steps.IndexOf(this) > 0);
        MoveDownCommand = new RelayCommand(_ => owner.Move(this, +1),
            _ => owner.Steps.IndexOf(this) < owner.Steps.Count - 1);
        RemoveCommand = new RelayCommand(_ => owner.Remove(this));
    }

    public string ModuleId { get; }
    public string Name { get; }

    /// <summary>
    /// When the module is not in this version, the step is kept as it was and
    /// skipped at run time rather than silently changed.
    /// </summary>
    public bool IsKnown { get; }
    public string UnknownText => IsKnown
        ? string.Empty
        : "This tool is not in this version, so this step is skipped when it runs.";

    /// <summary>Where it sits, counted up from one.</summary>
    public int Number
    {
        get => _number;
        set
        {
            // Every accessible name below embeds the number, so all of them must be raised again
            // or screen readers keep announcing the old position.
            if (!SetProperty(ref _number, value)) return;
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(MoveUpName));
            OnPropertyChanged(nameof(MoveDownName));
            OnPropertyChanged(nameof(RemoveName));
            OnPropertyChanged(nameof(SelectionName));
            OnPropertyChanged(nameof(MatchName));
            OnPropertyChanged(nameof(HighRiskName));
            OnPropertyChanged(nameof(StopName));
        }
    }

    public string Title => $"{Number}. {Name}";
    public IReadOnlyList<SelectionChoiceViewModel> SelectionChoices => Choices;

    /// <summary>What the step does with what it finds.</summary>
    public SelectionChoiceViewModel SelectedChoice
    {
        get => _selected;
        set
        {
            // A null from the list clearing its selection is ignored, so a step always has a
            // choice and IsMatching never dereferences null.
            if (value is null || !SetProperty(ref _selected, value)) return;
            OnPropertyChanged(nameof(IsMatching));
            OnPropertyChanged(nameof(IsCheckOnly));
        }
    }

    /// <summary>True when the step changes only what it was told to.</summary>
    public bool IsMatching => SelectedChoice.Value == ChangeSelection.Matching;

    /// <summary>True when the step changes nothing.</summary>
    public bool IsCheckOnly => SelectedChoice.Value == ChangeSelection.None;

    /// <summary>Words to match, separated by commas.</summary>
    public string MatchText
    {
        get => _matchText;
        set => SetProperty(ref _matchText, value ?? string.Empty);
    }

    /// <summary>Whether the step may also tick the careful changes.</summary>
    public bool IncludeHighRisk
    {
        get => _includeHighRisk;
        set => SetProperty(ref _includeHighRisk, value);
    }

    /// <summary>Whether a failure here stops the rest of the procedure.</summary>
    public bool StopOnFailure
    {
        get => _stopOnFailure;
        set => SetProperty(ref _stopOnFailure, value);
    }

    public RelayCommand MoveUpCommand { get; }
    public RelayCommand MoveDownCommand { get; }
    public RelayCommand RemoveCommand { get; }

    public string MoveUpName => $"Move step {Number}, {Name}, up";
    public string MoveDownName => $"Move step {Number}, {Name}, down";
    public string RemoveName => $"Remove step {Number}, {Name}";
    public string SelectionName => $"What step {Number} does";
    public string MatchName => $"Words to match for step {Number}, separated by commas";
    public string HighRiskName => $"Tick careful changes too in step {Number}";
    public string StopName => $"Stop the procedure if step {Number} does not finish";

    /// <summary>
    /// Words and their kind are kept only for Matching; any other choice saves an empty list and no
    /// kind, so switching away and saving drops them. For example " a, ,b " splits to ["a", "b"].
    /// </summary>
    public ProcedureStep ToStep() => new()
    {
        ModuleId = ModuleId,
        Selection = SelectedChoice.Value,
        Match = IsMatching
            ? MatchText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            : [],
        MatchKind = IsMatching ? _matchKind : null,
        IncludeHighRisk = IncludeHighRisk,
        OnFailure = StopOnFailure ? StepFailure.Stop : StepFailure.Continue
    };

    /// <summary>
    /// Called after every list change, because the first and last steps change whenever anything
    /// moves.
    /// </summary>
    public void RefreshCommands()
    {
        MoveUpCommand.RaiseCanExecuteChanged();
        MoveDownCommand.RaiseCanExecuteChanged();
    }

    /// <summary>What a step does, in its own words.</summary>
    public static IReadOnlyList<SelectionChoiceViewModel> Choices { get; } =
    [
        new(ChangeSelection.None, "Only look"),
        new(ChangeSelection.Suggested, "What it suggests"),
        new(ChangeSelection.Matching, "Matching words")
    ];
}

/// <summary>
/// One procedure being built. It is held until someone saves it, so that
/// cancelling really leaves the saved ones alone.
/// </summary>
public sealed class ProcedureEditorViewModel : ObservableObject
{
    private readonly string _id;
    private string _name;
    private string _description;
    private bool _isAddOpen;
    private string _errorText = string.Empty;

    public ObservableCollection<StepEditorViewModel> Steps { get; } = [];

    public ProcedureEditorViewModel(Procedure source, bool isNew,
        IReadOnlyList<ModuleChoiceViewModel> modules)
    {
        _id = source.Id;
        IsNew = isNew;
        _name = source.Name;
        _description = source.Description;
        Modules = modules;

        foreach (ProcedureStep step in source.Steps)
        {
            // Ids match ignoring case; an id with no tool keeps its raw id as the name and is
            // marked unknown rather than dropped.
            ModuleChoiceViewModel? module = modules.FirstOrDefault(m =>
                m.Id.Equals(step.ModuleId, StringComparison.OrdinalIgnoreCase));
            Steps.Add(new StepEditorViewModel(step, module?.Name ?? step.ModuleId,
                module is not null, this));
        }

        // Hooked after the initial steps are added, so loading does not renumber once per step;
        // the explicit call below numbers them once.
        Steps.CollectionChanged += (_, _) => Renumber();
        Renumber();

        AddStepCommand = new RelayCommand(p =>
        {
            if (p is not ModuleChoiceViewModel module) return;
            Steps.Add(new StepEditorViewModel(new ProcedureStep { ModuleId = module.Id },
                module.Name, isKnown: true, owner: this));
            // Closes the tool list so each add is a separate, deliberate choice.
            IsAddOpen = false;
        });
        ToggleAddCommand = new RelayCommand(_ => IsAddOpen = !IsAddOpen);
    }

    /// <summary>True while this procedure has not been saved before.</summary>
    public bool IsNew { get; }

    /// <summary>What the screen is about, in the user's words.</summary>
    public string Title => IsNew ? "New procedure" : "Edit procedure";

    /// <summary>What the procedure is called.</summary>
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value ?? string.Empty);
    }

    /// <summary>A plain-words note about what it is for.</summary>
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value ?? string.Empty);
    }

    /// <summary>Every tool that can be added, from the real catalogue.</summary>
    public IReadOnlyList<ModuleChoiceViewModel> Modules { get; }

    public RelayCommand AddStepCommand { get; }
    public RelayCommand ToggleAddCommand { get; }

    /// <summary>True while the list of tools to add is open.</summary>
    public bool IsAddOpen
    {
        get => _isAddOpen;
        set
        {
            if (SetProperty(ref _isAddOpen, value)) OnPropertyChanged(nameof(AddText));
        }
    }

    public string AddText => IsAddOpen ? "Close the list of tools" : "Add a step";

    /// <summary>A plain-words reason the procedure could not be saved. Empty when saveable.</summary>
    public string ErrorText
    {
        get => _errorText;
        set
        {
            if (SetProperty(ref _errorText, value ?? string.Empty)) OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => ErrorText.Length > 0;
    public bool HasNoSteps => Steps.Count == 0;

    /// <summary>Moves a step one place up or down.</summary>
    public void Move(StepEditorViewModel step, int delta)
    {
        int from = Steps.IndexOf(step);
        int to = from + delta;
        // Out-of-range moves and steps not in this list do nothing, so a stale button press at
        // either end is harmless.
        if (from < 0 || to < 0 || to >= Steps.Count) return;
        Steps.Move(from, to);
    }

    public void Remove(StepEditorViewModel step) => Steps.Remove(step);

    private void Renumber()
    {
        // Numbers are assigned before commands are refreshed, and count from one, so step three of
        // five gets Number 3.
        for (int i = 0; i < Steps.Count; i++) Steps[i].Number = i + 1;
        foreach (StepEditorViewModel step in Steps) step.RefreshCommands();
        OnPropertyChanged(nameof(HasNoSteps));
    }

    /// <summary>The finished procedure, kept under the id it was opened with.</summary>
    public Procedure ToProcedure() => new()
    {
        Id = _id,
        Name = Name,
        Description = Description,
        Steps = Steps.Select(s => s.ToStep()).ToList()
    };
}
