namespace LanviVan.Core.Navigation;

/// <summary>Whether a symptom's fix asks for a restart, as its tag says.</summary>
public enum RestartNeed
{
    No,
    Maybe,
    Yes,
}
