using System;
using System.Collections.Generic;
using System.Linq;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Navigation;
using LanviVan.Core.Watchdog;

namespace LanviVan.Core.Background;

/// <summary>Where a click on a background alert should take the technician, separated from the taskbar itself so it
/// is testable without a Window (and without a tray icon) to drive.</summary>
public sealed record LaunchTarget(string Page, string? ToolId = null);

/// <summary>What to do with a background alert before it is shown: which module to open when the technician clicks it, and
/// whether that module is one they can use at all.</summary>
/// <remarks>Separated from the notifier so it is testable without a tray icon (or a Window) to drive. Belt and braces:
/// the watchdogs already only name a module their access lets the technician see, but the tray window keeps its own filter
/// and is not told about the access change (licensing can finish after it is built), and an alert can also be raised from
/// somewhere else in the future. Whatever opens the window is checked here.</remarks>
public static class AlertTargets
{
    /// <summary>Every registered module's category, keyed by id, built once. Constructing the modules is cheap and has no
    /// side effects, so this is the one place the "would this open it at all" question is answered.</summary>
    private static readonly Lazy<IReadOnlyDictionary<string, ToolCategory>> Registered = new(() =>
        ModuleRegistry.CreateAll().ToDictionary(m => m.Id, m => m.Category, StringComparer.OrdinalIgnoreCase));

    /// <summary>Whether a module id is registered at all; <c>null</c> when it is not, so the alert keeps its notification
    /// only.</summary>
    public static ToolCategory? CategoryOf(string? moduleId) =>
        moduleId is not null && Registered.Value.TryGetValue(moduleId, out var category) ? category : null;

    /// <summary>The alert to actually show. A missing or technician-only module without the access keeps its notification
    /// and loses its "open this tool" wording, so no button implies a destination that will not open.</summary>
    public static BackgroundAlert Fit(BackgroundAlert alert, bool canUseTechnicianTools, Func<string, ToolCategory?>? categoryOf = null)
    {
        ArgumentNullException.ThrowIfNull(alert);

        // An alert with no module, or only whitespace, is shown unchanged.
        if (string.IsNullOrWhiteSpace(alert.ModuleId))
        {
            return alert;
        }

        // Tests can pass their own lookup; otherwise the registered modules answer.
        var category = (categoryOf ?? CategoryOf)(alert.ModuleId!);
        if (category is null)
        {
            // An unregistered module loses only its link; the notification itself stays.
            return alert with { ModuleId = null };
        }

        if (AppSections.IsTechnicianOnly(category.Value) && !canUseTechnicianTools)
        {
            // The wording is rewritten along with dropping the link, and receives the original
            // module id before it is cleared.
            return alert with { ModuleId = null, Detail = WatchdogWording.WithoutTechnicianTool(alert.Detail, alert.ModuleId) };
        }

        return alert;
    }

    /// <summary>Where a launch request should actually go. Technician-only access is checked at the door, not just where the
    /// request was written: the tray notifier and the taskbar keep their own links and are not told about an access change
    /// once they are built, and a request can also arrive from somewhere else. A module that nobody registered has no
    /// taskbar entry either, so it cannot be the destination.</summary>
    public static LaunchTarget Resolve(LaunchRequest request, bool canUseTechnicianTools, Func<string, ToolCategory?>? categoryOf = null)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Any request that is not an open request lands on home.
        if (request.Kind != LaunchKind.Open)
        {
            return new LaunchTarget("home");
        }

        switch (request.Page)
        {
            // These pages have no access check and are passed through as written.
            case "history":
            case "settings":
                return new LaunchTarget(request.Page);
            case "tool":
                // A tool request without a tool id falls through to home.
                if (request.ToolId is { } toolId)
                {
                    var category = (categoryOf ?? CategoryOf)(toolId);
                    // Both an unregistered tool and a technician-only tool without access go to
                    // home rather than to the tool.
                    return category is null
                        ? new LaunchTarget("home")
                        : AppSections.IsTechnicianOnly(category.Value) && !canUseTechnicianTools
                            ? new LaunchTarget("home")
                            : new LaunchTarget("tool", toolId);
                }
                break;
        }

        // Unknown pages, and tool requests with no id, end here.
        return new LaunchTarget("home");
    }
}
