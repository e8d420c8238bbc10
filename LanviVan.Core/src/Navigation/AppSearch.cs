/*
 * Builds searchable entries for the app's pages and known problems, then ranks them against a
 * typed query. Pages gives one entry per section, each with hidden keyword text, and adds the
 * technician page only in technician mode. Problems turns symptoms into entries placed under the
 * Fix section. Find splits the query into words, scores each entry with Rank, drops misses and
 * sorts by rank, then kind, then input position. Callers can merge both sources into one sequence
 * before calling Find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Navigation;

/// <summary>
/// Words holds extra keywords that are searched but never shown, and Description is searched only
/// at the weakest rank; Where is "Page" for pages and the Fix section title for problems.
/// </summary>
public sealed record SearchEntry(
    SearchKind Kind,
    string Id,
    string Title,
    string Where,
    string Description = "",
    string Words = "");

public static class AppSearch
{
    public static IReadOnlyList<SearchEntry> Pages(bool technicianMode)
    {
        var pages = new List<SearchEntry>
        {
            Page(AppSections.Home, "check my pc health score overview tune up start"),
            Page(AppSections.Space, "clean cleanup disk storage junk temp files full drive recycle bin"),
            Page(AppSections.Speed, "slow faster performance startup programs boot memory ram"),
            Page(AppSections.Fix, "repair broken problem not working error fix"),
            Page(AppSections.Protect, "privacy security antivirus virus scam ads tips updates"),
            Page(AppSections.History, "undo restore revert changes log what changed went wrong"),
            Page(AppSections.Settings, "theme dark light appearance update license options preferences"),
            Page(AppSections.Help, "support contact questions faq safe email about")
        };
        if (technicianMode)
            pages.Add(Page(AppSections.Technician, "diagnostics jobs tools inventory procedures shop prices invoices estimates"));
        return pages;
    }

    public static IEnumerable<SearchEntry> Problems(IEnumerable<Symptom> symptoms)
        => symptoms.Select(s => new SearchEntry(
            SearchKind.Problem, s.Id, s.Title, AppSections.TitleOf(AppSections.Fix), s.WhatItDoes));

    public static IReadOnlyList<SearchEntry> Find(string query, IEnumerable<SearchEntry> entries)
    {
        // A null separator array splits on any whitespace, so "  disk   clean " gives ["disk",
        // "clean"], and a null or blank query returns an empty list.
        var words = (query ?? string.Empty)
            .Split((char[])null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0)
            return Array.Empty<SearchEntry>();

        // Rejoining with single spaces lets the prefix test in Rank match "free   up" against
        // "Free up space".
        var trimmed = string.Join(' ', words);
        // The Select index records each entry's input position, which is the last tiebreaker after
        // rank and the enum order of Kind.
        return entries
            .Select((entry, order) => (entry, order, rank: Rank(entry, words, trimmed)))
            .Where(x => x.rank >= 0)
            .OrderBy(x => x.rank).ThenBy(x => x.entry.Kind).ThenBy(x => x.order)
            .Select(x => x.entry)
            .ToList();
    }

    // 0 name starts with query · 1 name has every word · 2 name or words · 3 anywhere; -1 not found.
    private static int Rank(SearchEntry entry, string[] words, string query)
    {
        // The whole normalized query is tested as a prefix, so "speed" or "speed u" gives "Speed
        // up" rank 0.
        if (entry.Title.StartsWith(query, StringComparison.CurrentCultureIgnoreCase))
            return 0;

        // For example, "junk" misses the Space page title but is in its Words, so that page ranks
        // 2.
        var named = entry.Title + " " + entry.Words;
        if (words.All(w => Has(entry.Title, w))) return 1;
        if (words.All(w => Has(named, w))) return 2;
        // Description counts only here, so a symptom found only through its WhatItDoes text ranks
        // below every title or keyword hit.
        if (words.All(w => Has(named + " " + entry.Description, w))) return 3;
        return -1;
    }

    /// <summary>
    /// This is a substring match, so "clean" also matches "cleanup".
    /// </summary>
    private static bool Has(string text, string word)
        => text.Contains(word, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Pages carry an empty description, so their rank 3 test finds nothing beyond rank 2.
    /// </summary>
    private static SearchEntry Page(string id, string words)
        => new(SearchKind.Page, id, AppSections.TitleOf(id), "Page", Words: words);
}
