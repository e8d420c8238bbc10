namespace LanviVan.Core.Navigation;

/// <summary>One plain-language symptom Brightfix can act on.</summary>
public sealed record Symptom(
    string Id,
    string Title,
    string WhatItDoes,
    string ModuleId,
    string TimeText,
    RestartNeed Restart,
    ChangeHint Hint = ChangeHint.None)
{
    /// <summary>The words that say whether this fix asks for a restart.</summary>
    public string RestartText => Restart switch
    {
        RestartNeed.Yes => "Needs a restart",
        RestartNeed.Maybe => "May need a restart",
        _ => "No restart",
    };

    /// <summary>Whether the tag is worth showing. A calm fix with no restart says nothing.</summary>
    public bool HasRestartTag => Restart != RestartNeed.No;
}
