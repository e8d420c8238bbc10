using System;
using System.Collections.Generic;

namespace LanviVan.Core.Watchdog;

// One fact about a drive's free space. TotalBytes is null when the drive
// reports no capacity.
internal sealed record SpaceFact(string Drive, long FreeBytes, long? TotalBytes);

// One installed Windows Update, with the kernel crashes and bugchecks (blue
// screens) attributed to it.
internal sealed record UpdateCrashFact(string Id, string Kb, DateTime InstalledUtc,
    int Crashes, int BlueScreens);

// A crash read: the updates with crashes attributed, the newest attributed
// crash, and the number of incidents.
internal sealed record CrashRead(IReadOnlyList<UpdateCrashFact> Updates,
    DateTime? LastCrashUtc, int Incidents);
