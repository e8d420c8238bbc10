namespace LanviVan.App.Services;

/// <summary>Tone of a question dialog.</summary>
public enum DialogTone
{
    Normal,
    /// <summary>
    /// Careful marks a question whose answer should be thought over before accepting.
    /// </summary>
    Careful
}

/// <summary>Tone of a notice dialog.</summary>
public enum NoticeTone
{
    Info,
    Good,
    Warning
}
