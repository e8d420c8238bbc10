namespace LanviVan.Core.Safety;

/// <summary>
/// Result of <see cref="DataFolderGuard.Apply"/>.
/// </summary>
/// <param name="Secured">Whether the folder is protected when the guard returns.</param>
/// <param name="MovedAsideTo">Where the old contents were moved, if anything.</param>
/// <param name="Reason">Why the old contents were moved aside.</param>
/// <param name="Problem">What could not be done, if anything.</param>
/// <param name="NoPermissions">True when the guard could not act because of permission denial.</param>
public sealed record DataFolderGuardResult(bool Secured, string? MovedAsideTo, string? Reason, string? Problem, bool NoPermissions = false)
{
    /// <summary>Shared result for the permission path.</summary>
    public static DataFolderGuardResult NoPermissionsOnDrive { get; } = new(false, null, null, null, NoPermissions: true);
}
