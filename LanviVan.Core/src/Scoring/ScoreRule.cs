using System;

namespace LanviVan.Core.Scoring;

/// <summary>
/// The scoring metadata for ONE diagnostic key: point values,
/// cap group and presentation metadata.
/// </summary>

internal sealed record ScoreRule(string Key, int WarningPoints, int ProblemPoints, string? CapGroup, int CapPoints, bool Serious, string? Reason, string? Advice, bool KeyIsPrefix = false)
{
    /// <summary>
    /// A prefix rule needs at least one character after the dot, so "Key." and the bare key never
    /// match; comparison is ordinal and case-sensitive.
    /// </summary>
    public bool Matches(string key) => KeyIsPrefix ? key.Length > Key.Length + 1 && key.StartsWith(Key + ".", StringComparison.Ordinal) : string.Equals(key, Key, StringComparison.Ordinal);
}   
