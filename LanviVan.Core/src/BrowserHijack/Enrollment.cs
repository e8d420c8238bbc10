namespace LanviVan.Core.BrowserHijack;

/// <summary>One device-management enrollment: its type, its state and the provider's id.</summary>
public sealed record Enrollment(int? Type, int? State, string ProviderId);
