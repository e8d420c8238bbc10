// Older names of the change kind and finding severity, still used in method bodies. They are the
// same types, not copies, so a value passes between them unchanged.
global using ActionKind = LanviVan.Core.Abstractions.ChangeKind;
global using PlannedChangeKind = LanviVan.Core.Abstractions.ChangeKind;
global using CleanupKind = LanviVan.Core.Abstractions.ChangeKind;
global using Severity = LanviVan.Core.Abstractions.FindingSeverity;
