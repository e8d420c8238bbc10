using System.Collections.Generic;

namespace LanviVan.Core.Modules;

/// <summary>
/// A boolean switch stored natively in a registry DWORD value (as
/// opposed to a string in our standard config file). Used for Windows
/// policy settings like telemetry, where the OS itself owns the
/// registry slot and "disabled" is expressed by setting a value known
/// to the OS.
/// </summary>
/// <param name="Key">Persistence key under <c>Section=Privacy;BoolValue</c>.</param>
/// <param name="Label">Friendly label shown in the PrivacyView.</param>
/// <param name="Explanation">One-line "why" describing the setting.</param>
/// <param name="SubKey">
/// Registry subkey path relative to
/// <c>HKEY_LOCAL_MACHINE</c> under which this toggle's DWORD lives.
/// </param>
/// <param name="ValueNames">
/// One or more DWORD value names under <see cref="SubKey"/> that share
/// the same enabled/disabled semantics.
/// </param>
/// <param name="PrivateValue">
/// The DWORD to write when the toggle is enabled (private).
/// </param>
internal sealed record PrivacyToggle(
    string Key,
    string Label,
    string Explanation,
    string SubKey,
    IReadOnlyList<string> ValueNames,
    int PrivateValue);
