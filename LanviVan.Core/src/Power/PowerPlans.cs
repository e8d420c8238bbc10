namespace LanviVan.Core.Power;

/// <summary>The power plans and settings Windows ships, by the GUIDs it gives them.</summary>
public static class PowerPlans
{
    /// <summary>The Balanced plan (<c>SCHEME_BALANCED</c>).</summary>
    public static readonly Guid Balanced = new("381b4222-f694-41f0-9685-ff5bb260df2e");

    /// <summary>The Power saver plan (<c>SCHEME_MAX</c>).</summary>
    public static readonly Guid PowerSaver = new("a1841308-3541-4fab-bc81-f71556f20b4a");

    /// <summary>The High performance plan (<c>SCHEME_MIN</c>).</summary>
    public static readonly Guid HighPerformance = new("8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c");

    /// <summary>The Ultimate Performance plan.</summary>
    public static readonly Guid UltimatePerformance = new("e9a42b02-d5df-448d-aa00-03f14749eb61");

    /// <summary>The processor power management subgroup (<c>GUID_PROCESSOR_SETTINGS_SUBGROUP</c>).</summary>
    public static readonly Guid ProcessorSubgroup = new("54533251-82be-4824-96c1-47b60b740d00");

    /// <summary>Maximum processor state, in percent (<c>GUID_PROCESSOR_THROTTLE_MAXIMUM</c>, PROCTHROTTLEMAX).</summary>
    public static readonly Guid ProcessorMax = new("bc5038f7-23e0-4960-96da-33abaf5935ec");

    /// <summary>The plan's name as Windows shows it; a plan someone made is "Custom", an unread one "Unknown".</summary>
    public static string NameOf(Guid? scheme) => scheme switch
    {
        null => "Unknown",
        { } s when s == Balanced => "Balanced",
        { } s when s == PowerSaver => "Power saver",
        { } s when s == HighPerformance => "High performance",
        { } s when s == UltimatePerformance => "Ultimate Performance",
        _ => "Custom",
    };
}
