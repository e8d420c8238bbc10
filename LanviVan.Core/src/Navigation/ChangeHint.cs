namespace LanviVan.Core.Navigation;

/// <summary>Something a change needs afterwards before it shows, such as a restarted print queue.</summary>
public enum ChangeHint
{
    None,
    PrintQueue,
    IconCache,
}
