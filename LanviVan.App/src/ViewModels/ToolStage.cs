/*
 * Eight tool stages; an unset ToolStage defaults to NotChecked, the zero member.
 */
namespace LanviVan.App.ViewModels;

public enum ToolStage
{
    NotChecked,
    Checking,
    Review,
    Clear,
    Results,
    Blocked,
    Applying,
    Unavailable
}
