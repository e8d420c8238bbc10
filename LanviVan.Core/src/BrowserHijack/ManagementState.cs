using System;
using System.Collections.Generic;

namespace LanviVan.Core.BrowserHijack;

/// <summary>Whether the computer is managed by a company or school: joined to a domain, to a work or school account, or enrolled in device management.</summary>
public sealed record ManagementState(bool DomainJoined, bool WorkAccountJoined, IReadOnlyList<string> MdmProviders, bool DomainKnown = true) {
    /// <summary>
    /// Not knowing whether a domain is joined counts as managed, so an unknown state is never
    /// reported as unmanaged.
    /// </summary>
    public bool IsManaged => DomainJoined || WorkAccountJoined || MdmProviders.Count > 0 || !DomainKnown;

    public string Describe() {
        var parts = new List<string>();
        if (DomainJoined) parts.Add("joined to a company network (a domain)");
        if (WorkAccountJoined) parts.Add("joined to a work or school account");
        if (MdmProviders.Count > 0) parts.Add("enrolled in device management (" + string.Join(", ", MdmProviders) + ")");
        if (!DomainKnown) parts.Add("not able to say whether it is joined to a company network");
        // The reasons are joined with "and", so two reasons read "This computer is X and Y."
        return parts.Count != 0 ? "This computer is " + string.Join(" and ", parts) + "." : "Not managed by a company or school.";
    }

    /// <summary>
    /// Domain status is marked known here, since with it unknown the state would count as managed.
    /// </summary>
    public static readonly ManagementState Unmanaged = new(false, false, Array.Empty<string>(), true);
}
