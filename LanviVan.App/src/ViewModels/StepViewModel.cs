namespace LanviVan.App.ViewModels;

/// <summary>One step of the Brightfix run: its name, its mark (number or check) and its state.</summary>
public sealed record StepViewModel(string Label, string Mark, string State)
{
    /// <summary>The current step gets the accent circle.</summary>
    public bool IsCurrent => State == "Current";

    /// <summary>
    /// The step reads aloud the same way it is announced, so both say the same words.
    /// </summary>
    public override string ToString() => SpokenText;

    /// <summary>How the step reads aloud: name, then where it stands.</summary>
    public string SpokenText => State switch
    {
        "Done" => Label + ", done",
        "Current" => Label + ", current step",
        _ => Label + ", still to come"
    };
}
