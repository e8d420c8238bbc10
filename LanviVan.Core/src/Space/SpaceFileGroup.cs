namespace LanviVan.Core.Space;

/// <summary>The everyday kinds files are grouped into; the order is the tie-break between equal groups.</summary>
public enum SpaceFileGroup
{
    Videos,
    Photos,
    Music,
    Documents,
    Archives,
    Installers,
    DiskImages,
    Games,
    System,

    /// <summary>Any extension in no other list.</summary>
    Other,
}
