using System;

namespace LanviVan.Core.Startup;

/// <summary>
/// The advice for one startup item: a verdict, the reason for it, an optional detail and the
/// rule that produced it.
/// </summary>
public sealed record StartupAdvice(
    StartupVerdict Verdict,
    string Reason,
    string? Detail = null,
    string? RuleId = null)
{
    /// <summary>The advice is to turn it off.</summary>
    public bool IsSuggestOff => Verdict == StartupVerdict.SuggestOff;

    /// <summary>The advice is to leave it on.</summary>
    public bool IsKeepOn => Verdict == StartupVerdict.KeepOn;

    /// <summary>What to show when there is no advice to show: no words, because "up to you" is applied silence.</summary>
    public static readonly StartupAdvice NoView = new(StartupVerdict.UpToYou, null);
}

/// <summary>When a startup item was seen starting slowly, and by how much.</summary>
public sealed record SlowStartNote(DateTime WhenLocal, TimeSpan SlowerBy);
