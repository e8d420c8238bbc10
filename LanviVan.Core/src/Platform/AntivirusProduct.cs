namespace LanviVan.Core.Platform;

/// <summary>
/// One antivirus product as Security Center lists it.
/// </summary>
public sealed record AntivirusProduct(string Name, int State, bool? ProgramFound = null)
{
    /// <summary>
    /// Only a default from the name; Read overrides it with the signer check, so a record built
    /// elsewhere relies on the name alone.
    /// </summary>
    public bool IsDefender { get; init; } = AntivirusStatus.LooksLikeDefender(Name);

    /// <summary>
    /// null when the state value does not say whether the product is on.
    /// </summary>
    public bool? Enabled => SecurityCenter.IsEnabled(State);

    public bool? UpToDate => SecurityCenter.IsUpToDate(State);

    /// <summary>Switched on and not known to be missing.</summary>
    public bool IsWorking => Enabled == true && ProgramFound != false;

    /// <summary>
    /// Marked as on although the program was not found (<c>ProgramFound == false</c>) - a left-over entry after an
    /// unfinished uninstall. Such a product is not protection.
    /// </summary>
    public bool IsLeftOver => Enabled == true && ProgramFound == false;
}
