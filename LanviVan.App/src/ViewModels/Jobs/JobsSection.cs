/*
 * Four jobs sections; an unset JobsSection defaults to List, the zero member.
 */
namespace LanviVan.App.ViewModels.Jobs;

public enum JobsSection
{
    List,
    Intake,
    Detail,
    Shop
}
