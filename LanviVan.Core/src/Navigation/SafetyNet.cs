namespace LanviVan.Core.Navigation;

using LanviVan.Core.Platform;

/// <summary>How the PC is shielded right now.</summary>
public enum SafetyNetState
{
    /// <summary>System Restore is available; a restore point exists or is made before the first change.</summary>
    Protected,

    /// <summary>System Restore is turned off, so there is no restore point to go back to.</summary>
    Off,

    /// <summary>This Windows edition has no System Restore at all.</summary>
    NotOnThisEdition,

    /// <summary>Windows could not make a point just now, so asking instead.</summary>
    FailedRecently,

    /// <summary>Windows cannot make a restore point right now, so Brightfix asks first.</summary>
    Unavailable,
}

/// <summary>Words about the safety net.</summary>
public static class SafetyNet
{
    /// <summary>Whether the state needs a warning rather than reassurance.</summary>
    public static bool IsWarning(SafetyNetState state) => state != SafetyNetState.Protected;

    /// <summary>The sentence, with <paramref name="now"/> as the reference time.</summary>
    public static string Text(SafetyNetState state, DateTimeOffset? latest, DateTimeOffset now)
    {
        // Every state other than Protected warns and ends by saying Brightfix asks before each
        // change, which matches IsWarning.
        return state switch
        {
            SafetyNetState.Off => "System Restore is off, so there is no restore point to go back to. Brightfix asks before each change.",
            SafetyNetState.NotOnThisEdition => "This edition of Windows has no System Restore. Brightfix asks before each change.",
            SafetyNetState.FailedRecently => "Windows could not make a restore point just now. Brightfix asks before each change.",
            SafetyNetState.Unavailable => "Windows cannot make a restore point right now. Brightfix asks before each change.",
            _ => latest is { } when
                ? "Restore point made " + MidSentence(Words.When(when, now))
                : "No restore point yet. One is made before the first change.",
        };
    }

    /// <summary>
    /// "Today ..." and "Yesterday ..." are lowercased so they read naturally after "made". Any
    /// other text is treated as a date and gets "on" in front. An empty string would throw at
    /// when[0].
    /// </summary>
    private static string MidSentence(string when) =>
        when.StartsWith("Today", StringComparison.Ordinal) || when.StartsWith("Yesterday", StringComparison.Ordinal)
            ? char.ToLowerInvariant(when[0]) + when[1..]
            : "on " + when;
}
