/*
 * Three row kinds; an unset SpaceRowKind defaults to Folder, the zero member.
 */
namespace LanviVan.App.ViewModels.Pages;

public enum SpaceRowKind
{
    Folder,
    Files,
    More
}
