namespace LanviVan.Core.Reporting;

/// <summary>What became of an item between the first and the last check of a run; reports sort by it.</summary>
public enum ItemOutcome
{
    FixedByThisRun,
    FreedByThisRun,
    ChangedOnItsOwn,
    NewSinceStart,
    CouldNotRecheck,
    StillToDo,
    MoreFreeSpace = FreedByThisRun,
    DownOnYourOwn = ChangedOnItsOwn,
}
