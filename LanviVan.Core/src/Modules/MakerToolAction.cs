namespace LanviVan.Core.Modules;

/// <summary>What a ticked maker-tool row asks for. <see cref="IncludeBios"/> only widens an install and never runs alone.</summary>
public enum MakerToolAction
{
    Scan,
    Install,
    IncludeBios,
}
