namespace LanviVan.Core.Power;

/// <summary>
/// What hiberfil.sys is. The numbers are saved in undo records (<c>(int)before</c>), so they never change.
/// </summary>
public enum HiberFileKind
{
    Unknown = 0,

    /// <summary>Hibernation is off, so there is no file.</summary>
    Off = 1,

    /// <summary>The small file that only serves Fast Startup.</summary>
    Reduced = 2,

    /// <summary>The file that holds all of memory, for hibernation.</summary>
    Full = 3,
}
