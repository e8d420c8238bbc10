/*
 * Holds one browser fact: its scoped id and value, change kind, display text and severity.
 */
namespace LanviVan.Core.Watchdog;

internal sealed record BrowserFact(
    string Scope, string Id, string Value, BrowserChange Change,
    string Browser, string Shown, WatchdogSeverity Severity
) : IScopedFact;
