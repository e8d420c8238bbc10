namespace LanviVan.Core.BrowserHijack;

/// <summary>What, if anything, is wrong with one part of a launch.</summary>
/// <remarks>
/// A launch line is not one program. A registered open command runs whatever program it names,
/// with whatever arguments, so plenty of ordinary launch lines are exactly this: a shell used to
/// append a file path, a regsvr32 called to register a component, a rundll32 run to do something
/// useful.
/// </remarks>
public enum LaunchConcern
{
    /// <summary>Nothing to say about this part.</summary>
    NoRule,

    /// <summary>A Microsoft-owned program that does what Windows does and sets up nothing of its own.</summary>
    SignedOs,

    /// <summary>Names a launching-points store.</summary>
    StartupMechanism,

    /// <summary>Runs a DOS interpreter.</summary>
    DosInterpreter,

    /// <summary>Runs PowerShell.</summary>
    PowerShell,

    /// <summary>Runs a COM ServerMap extension.</summary>
    ServerMap,

    /// <summary>Runs rundll32 <b>without</b> a launchable entry point: it registers or unregisters
    /// a component from its DLL, and has no use at all in a launch line.</summary>
    NoEntryPoint,

    /// <summary>Cannot be checked from the launch line alone.</summary>
    Unknown
}

/// <summary>One checked part of a launch line, and why it was checked.</summary>
public sealed record LaunchPart(string Raw, LaunchConcern Concern, string Reason);
