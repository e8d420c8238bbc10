using System;

namespace LanviVan.Core.Drivers;

/// <summary>
/// One row of the append-only driver undo log. Parsed as data only.
/// </summary>
public sealed record DriverUndoEntry(
    string DeviceInstanceId,
    string DeviceName,
    string PreviousInf,
    string PreviousVersion,
    DateTime? PreviousDate,
    string PreviousProvider,
    string UpdateTitle);
