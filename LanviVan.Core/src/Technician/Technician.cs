/*
 * Immutable records with value equality that carry system facts about activation, programs,
 * uninstall entries, drivers and drives; most fields are nullable, so an absent value stays null
 * rather than a default.
 */
namespace LanviVan.Core.Technician;

public sealed record ActivationInfo( bool CouldRead, int? LicenseStatus, string? Channel, string? PartialKey, bool? FirmwareKeyPresent );

public sealed record ProgramInfo( string? Name, string? Version, string? Publisher, DateTime? InstallDate, string? InstallDateText, long? SizeBytes, string? Scope );

/// <summary>
/// Unlike ProgramInfo, the install date stays raw text and the size is an int in kilobytes.
/// </summary>
public sealed record UninstallEntry( string? Name, string? Version, string? Publisher, string? InstallDate, int? EstimatedSizeKb, bool SystemComponent, string? ParentKeyName, string? ReleaseType, string? Scope );

public sealed record DriverInfo( string? Device, string? DeviceClass, string? Provider, string? Version, DateTime? Date, string? Signer, bool? IsSigned, string? InfName );

public sealed record DriveSummary( string? Name, string? Health, int? WearPercent, long? UncorrectedErrors );
