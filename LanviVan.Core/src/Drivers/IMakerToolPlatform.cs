using LanviVan.Core.Platform;

namespace LanviVan.Core.Drivers;

/// <summary>The machine under the maker-tool page: the tools found, the firmware conditions, and running one.</summary>
public interface IMakerToolPlatform
{
    /// <summary>The known maker tools installed on this PC, with their signature.</summary>
    IReadOnlyList<FoundMakerTool> Find();

    /// <summary>Power and battery, for firmware.</summary>
    FirmwareConditions Conditions();

    /// <summary>Runs a tool and waits for it, up to <paramref name="timeout"/>.</summary>
    Task<ProcessResult> RunAsync(string path, string arguments, TimeSpan timeout, CancellationToken cancellationToken);
}
