namespace LanviVan.Core.DeepStartup;

/// <summary>
/// What a Run key's command line points at, taken apart and checked.
/// </summary>
public sealed record ResolvedCommand(string Path, bool Exists, string Arguments)
{
    /// <summary>The value's name did not turn into anything runnable.</summary>
    public static readonly ResolvedCommand None = new(null, false, string.Empty);
}
