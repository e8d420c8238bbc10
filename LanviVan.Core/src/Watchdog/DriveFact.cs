using LanviVan.Core.Technician;

namespace LanviVan.Core.Watchdog;

// A drive rendered in its stable half: verdict and reasons, plus the
// wear and error counters.
internal sealed record DriveFact(
    string Id, string Name, DriveVerdict StableVerdict,
    IReadOnlyList<string> StableReasons, int? Wear,
    long Uncorrected, long CriticalMinutes
);
