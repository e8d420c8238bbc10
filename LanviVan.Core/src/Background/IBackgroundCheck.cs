using LanviVan.Core.Licensing;

namespace LanviVan.Core.Background;

/// <summary>
/// One check a background run carries out and reports alerts from, registered in
/// <see cref="BackgroundCheckRegistry" />.
/// </summary>
public interface IBackgroundCheck
{
    /// <summary>Its registry key (case-insensitive) and the name of its state folder.</summary>
    string Id { get; }

    /// <summary>The name the background task's status carries.</summary>
    string Name { get; }

    /// <summary>The licensed feature it belongs to; a run only carries out checks the licence allows.</summary>
    Feature Feature { get; }

    /// <summary>Runs the check once and returns what is worth telling the user.</summary>
    Task<IReadOnlyList<BackgroundAlert>> RunAsync(BackgroundCheckContext context, CancellationToken cancellationToken);
}
