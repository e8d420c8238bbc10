using LanviVan.Core.DeepStartup;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Startup;

/// <summary>
/// Which scheduled tasks are other companies' ways of starting with Windows, judged the same way
/// as the Run entries: what they run, who signed it, and whether they are kept out of reach.
/// </summary>
public static class StartupTasks
{
    /// <summary>
    /// Microsoft's own task folder and everything below it. Windows keeps its own tasks there,
    /// so the walk does not even descend into it.
    /// </summary>
    public static bool IsMicrosoftFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        var trimmed = folder.Trim().TrimEnd('\\');
        return trimmed.Equals(@"\Microsoft", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Every task that is another company's start-with-Windows task, judged, in the order given.</summary>
    public static IReadOnlyList<StartupTask> Select(IEnumerable<ScheduledTaskRecord> tasks, StartupSystem system, StartupFacts facts)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(facts);
        return tasks.Select(t => Judge(t, system, facts)).OfType<StartupTask>().ToList();
    }

    /// <summary>
    /// The verdict on one task, or null when it is not one the startup list shows: one of
    /// Microsoft's, one whose definition cannot be read, one that does not start with Windows,
    /// or one that runs no program.
    /// </summary>
    public static StartupTask? Judge(ScheduledTaskRecord task, StartupSystem system, StartupFacts facts)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(facts);
        if (IsMicrosoftFolder(task.Folder) || string.IsNullOrWhiteSpace(task.Xml)) return null;

        var definition = TaskXml.Parse(task.Xml);
        if (definition is null) return null;
        var start = TaskXml.StartTriggers(task.Xml);
        if (!start.StartsWithWindows) return null;

        // The first program the task launches is the one judged; a task that only loads a COM
        // object has no program file to switch off by.
        var action = definition.Actions.FirstOrDefault(a =>
            a.Kind == TaskActionKind.LaunchProgram && !string.IsNullOrWhiteSpace(a.Command));
        if (action is null) return null;

        var program = action.Command!.Trim();
        // The action keeps the program and its arguments apart, so the program is quoted before
        // it is resolved and a path with spaces is never split into arguments.
        var quoted = program.StartsWith('"') ? program : "\"" + program + "\"";
        var commandLine = string.IsNullOrWhiteSpace(action.Arguments) ? quoted : quoted + " " + action.Arguments;
        var imagePath = system.ProgramOf(quoted, action.WorkingDirectory) ?? program.Trim('"');
        var missing = StartupAdvisor.IsMissing(imagePath, facts);
        var signature = missing ? SignatureInfo.Unsigned : system.Signature(imagePath);

        var kept = KeptBecause(imagePath, signature, system);
        // Only a task that is on and can be switched off gets advice, just as a Run entry that is
        // already off is not judged.
        StartupAdvice? advice = task.Enabled && kept is null
            ? StartupAdvisor.Advise(new StartupEntry
            {
                Name = task.Name,
                Command = commandLine,
                Location = StartupLocation.MachineRun64,
                Enabled = true,
                ImagePath = imagePath,
                Signature = signature,
                // A task has no approved value; its path stands in, so it never matches a Run key.
                ApprovedKeyPath = task.Path,
                ApprovedValueName = task.Name
            }, facts)
            : null;

        return new StartupTask
        {
            Path = task.Path,
            Name = task.Name,
            Enabled = task.Enabled,
            Command = commandLine,
            ImagePath = imagePath,
            ProgramMissing = missing,
            Signature = signature,
            RunAs = definition.RunAs ?? AutorunRules.AccountName(null),
            TriggerWords = definition.Triggers,
            WhenText = WhenText(start),
            KeptBecause = kept,
            Advice = advice
        };
    }

    /// <summary>
    /// Why a task is shown but never offered, or null when it may be switched off: it keeps
    /// Windows Security working, belongs to a security product, is part of Windows, or runs a
    /// program Microsoft signed.
    /// </summary>
    internal static string? KeptBecause(string imagePath, SignatureInfo signature, StartupSystem system)
    {
        if (ProtectedStartupItems.Describe(imagePath) is { } protectedItem)
            return "Kept as it is: it keeps " + protectedItem + $" working, which {AppInfo.Name} never switches off.";
        if (system.IsUnderSecurityProduct(imagePath))
            return "Kept as it is: it belongs to your security software.";
        if (system.IsUnderWindows(imagePath))
            return "Kept as it is: the program it runs is part of Windows.";
        if (signature.IsMicrosoft)
            return "Kept as it is: the program it runs is Microsoft's.";
        return null;
    }

    /// <summary>When the task starts with Windows, in words that follow "Runs".</summary>
    internal static string WhenText(TaskStartTriggers start)
    {
        var parts = new List<string>();
        if (start.AtStartup) parts.Add("when Windows starts");
        if (start.AtSignIn) parts.Add("when you sign in");
        if (start.RepeatsOften && start.ShortestRepeat is { } every)
            parts.Add(every.TotalMinutes >= 1
                ? "every " + Words.Count((long)Math.Round(every.TotalMinutes), "minute", "minutes")
                : "every " + Words.Count((long)Math.Round(every.TotalSeconds), "second", "seconds"));
        return Words.List(parts, 3);
    }
}
