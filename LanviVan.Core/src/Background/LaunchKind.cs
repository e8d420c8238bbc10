namespace LanviVan.Core.Background;

/// <summary>
/// What a process of the program was started as, read by <see cref="LaunchArguments.Parse" />.
/// </summary>
/// <remarks>
/// The program's start names two of these differently from the parser, so those names are aliases
/// of the same values: a <c>--background</c> launch is the program's action job, and an
/// <c>--open</c> launch is the program's open-result launch.
/// </remarks>
public enum LaunchKind
{
    /// <summary>No arguments, or ones that are not recognised: the normal window.</summary>
    Interactive,

    /// <summary><c>--background</c> with a missing or unknown job name.</summary>
    Invalid,

    /// <summary><c>--background &lt;job&gt;</c>: a headless scheduled run.</summary>
    Background,

    /// <summary><c>--open [target]</c>: the window, opened on a page or tool.</summary>
    Open,

    /// <summary>
    /// A headless launch that only reports a result through its exit code. Nothing in the Core
    /// produces it; the program's start ends such a launch with exit code 6.
    /// </summary>
    ResultDialog,

    /// <summary>The program's name for <see cref="Background" />.</summary>
    ActionJob = Background,

    /// <summary>The program's name for <see cref="Open" />.</summary>
    OpenResult = Open,
}
