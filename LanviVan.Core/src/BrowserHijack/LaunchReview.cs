namespace LanviVan.Core.BrowserHijack;

/// <summary>How one of the pieces a browser shortcut is built from was judged.</summary>
public enum LaunchConcern
{
    /// <summary>Known and has no way to change which website opens or what the browser may do.</summary>
    None,
    /// <summary>Does something this check does not know, which is not the same as something that does something it should not.</summary>
    Unusual,
    /// <summary>One of the ways a browser launch is made to open a website or to change what the browser does.</summary>
    Hijack,
}

/// <summary>One word or switch of a browser launch, with what it was judged to be.</summary>
public sealed record LaunchPart(string Raw, LaunchConcern Concern, string? Reason = null);

/// <summary>What a browser shortcut is being started with, each part judged apart.</summary>
/// <remarks>
/// A part may be anything - an address, a switch, or something the browser
/// reads along with what comes before or after it - so what is read is a
/// list of these rather than a fixed set of places. Keeping the judgement
/// beside the words is what lets a report say which part was the problem
/// rather than only that the whole line holds one.
/// </remarks>
public sealed record LaunchReview(IReadOnlyList<LaunchPart> Parts)
{
    /// <summary>
    /// Unusual parts never set this, only Hijack ones do. HasHijack, Hijacks, OnlyAddresses and
    /// Cleaned all key on the same concern, so a part flagged here is exactly one that Cleaned
    /// leaves out. An empty review has no hijack, and OnlyAddresses is then true.
    /// </summary>
    public bool HasHijack => Parts.Any(p => p.Concern == LaunchConcern.Hijack);

    /// <summary>True when any part is something this check does not know.</summary>
    public bool HasUnusual => Parts.Any(p => p.Concern == LaunchConcern.Unusual);

    /// <summary>The hijacking parts, in the order they were written.</summary>
    public IReadOnlyList<LaunchPart> Hijacks => Parts.Where(p => p.Concern == LaunchConcern.Hijack).ToList();

    /// <summary>True when every hijacking part is an address the browser opens at startup.</summary>
    public bool OnlyAddresses => Hijacks.All(p => p.Reason == BrowserLaunch.AddressReason);

    /// <summary>The parts other than the hijacking ones, in the order they were written.</summary>
    public string Cleaned => string.Join(' ', Parts.Where(p => p.Concern != LaunchConcern.Hijack).Select(p => p.Raw));
}
