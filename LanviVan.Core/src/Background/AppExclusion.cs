namespace LanviVan.Core.Background;

/// <summary>Why a winget id is never updated by Keep my apps up to date (see <see cref="AppAutoUpdateRules.ExclusionFor" />).</summary>
public enum AppExclusion
{
    /// <summary>The program keeps itself up to date (browsers, this program itself, Office and the like).</summary>
    UpdatesItself,

    /// <summary>Windows or a maker's driver tool keeps it current; also used for a blank id.</summary>
    WindowsHandles,

    /// <summary>A runtime or framework other programs need; updating it could break them.</summary>
    ProgramsDependOnIt,
}
