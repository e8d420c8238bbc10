using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using Microsoft.Win32;

namespace LanviVan.Core.DeepStartup;

/// <summary>
/// The readers behind "Everything That Starts": each one walks one kind of place Windows runs
/// things from and hands back <see cref="AutorunItem"/>s in the same shape, with warnings for
/// what it could not read and counts for the report. They only read.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AutorunSources
{
    private const string ModuleId = "deep-startup";
    private const string CurrentVersion = @"SOFTWARE\Microsoft\Windows\CurrentVersion";
    private const string WindowsNt = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string Approved = CurrentVersion + @"\Explorer\StartupApproved";
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
    private const string SessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";

    /// <summary>Whether a file exists; a path that cannot even be asked about counts as not there.</summary>
    public static bool FileExists(string path)
    {
        try
        {
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Windows' own task folder and everything under it.</summary>
    public static bool IsWindowsTaskFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        var trimmed = folder.Trim().TrimEnd('\\');
        return trimmed.Equals(@"\Microsoft\Windows", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith(@"\Microsoft\Windows\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The temporary, Downloads, Public and ProgramData folders of this PC and of the person
    /// signed in, which any account or program can write to.
    /// </summary>
    public static WritableFolders WritableFoldersFor(InteractiveUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var temp = new List<string> { Path.GetTempPath() };
        if (!string.IsNullOrWhiteSpace(windows)) temp.Add(Path.Combine(windows, "Temp"));
        var local = UserContext.GetLocalAppData(user);
        if (local is not null) temp.Add(Path.Combine(local, "Temp"));

        var downloads = new List<string>();
        var profile = user.IsProcessUser
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : user.ProfilePath;
        if (!string.IsNullOrWhiteSpace(profile)) downloads.Add(Path.Combine(profile, "Downloads"));

        var publicFolder = Environment.GetEnvironmentVariable("PUBLIC");
        var publicRoots = string.IsNullOrWhiteSpace(publicFolder) ? new List<string>() : [publicFolder];
        return new WritableFolders(temp, downloads, publicRoots,
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
    }

    // ---- Registry and Startup folders ---------------------------------------------------------

    /// <summary>
    /// The Run keys, the Startup folders, Winlogon, program redirects (Image File Execution
    /// Options) and injected DLLs, for the machine and for the person signed in.
    /// </summary>
    public static SourceResult ReadRegistry(ModuleContext context, InteractiveUser user, AutorunPaths paths,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(paths);
        var result = new SourceResult();

        // Machine Run keys in both registry views: 32-bit programs register under the redirected
        // key, and each view pairs with its own StartupApproved key.
        foreach (var (view, approved) in new[] { (RegistryView.Registry64, "Run"), (RegistryView.Registry32, "Run32") })
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The switches for both views live in the 64-bit key, beside each other (Run, Run32),
            // which is where the startup manager writes them.
            ReadMachine(result, view, key =>
            {
                using var switches = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                ReadRunKeys(result, key, switches, MachinePrefix(view), approved, paths);
            }, "the startup entries for everyone");
        }

        if (user.IsUsable)
        {
            try
            {
                using var userRoot = OpenUserRoot(user);
                if (userRoot is not null)
                    ReadRunKeys(result, userRoot, userRoot, user.RegistryPrefix, "Run", paths);
            }
            catch (Exception ex) when (IsReadFailure(ex))
            {
                result.Warnings.Add("Could not read the startup entries of " + user.AccountName + ".");
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        ReadStartupFolders(result, user, paths);
        cancellationToken.ThrowIfCancellationRequested();
        ReadSignIn(result, user, paths);
        cancellationToken.ThrowIfCancellationRequested();
        ReadRedirects(result, paths);
        cancellationToken.ThrowIfCancellationRequested();
        ReadInjectedDlls(result, paths);
        return result;
    }

    private static string MachinePrefix(RegistryView view)
        => view == RegistryView.Registry32 ? @"HKLM (32-bit)" : "HKLM";

    /// <summary>Opens HKLM in one view and hands it on, turning a refusal into a warning.</summary>
    private static void ReadMachine(SourceResult result, RegistryView view, Action<RegistryKey> read, string what)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            read(root);
        }
        catch (Exception ex) when (IsReadFailure(ex))
        {
            result.Warnings.Add("Could not read " + what + ".");
        }
    }

    /// <summary>The signed-in person's hive root: HKCU for this account, HKU\SID for another.</summary>
    private static RegistryKey? OpenUserRoot(InteractiveUser user)
        => user.IsProcessUser
            ? RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64)
            : RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64).OpenSubKey(user.Sid!);

    private static void ReadRunKeys(SourceResult result, RegistryKey root, RegistryKey switches, string prefix,
        string approvedName, AutorunPaths paths)
    {
        using var approved = switches.OpenSubKey(Approved + "\\" + approvedName);
        foreach (var (sub, once) in new[]
                 {
                     (CurrentVersion + @"\Run", false),
                     (CurrentVersion + @"\RunOnce", true),
                     (CurrentVersion + @"\Policies\Explorer\Run", false),
                 })
        {
            using var key = root.OpenSubKey(sub);
            if (key is null) continue;
            foreach (var valueName in key.GetValueNames())
            {
                var command = key.GetValue(valueName)?.ToString();
                if (string.IsNullOrWhiteSpace(command)) continue;
                // Only the plain Run key has a StartupApproved switch; RunOnce and policy entries
                // always run.
                var enabled = once || sub.Contains("Policies", StringComparison.Ordinal)
                    || StartupApproval.IsEnabled(approved?.GetValue(valueName) as byte[]);
                result.Items.Add(Make(AutorunArea.RegistryRun, prefix + "\\" + sub, NameOf(valueName), command, paths,
                    enabled: enabled, facts: once ? ["Runs once at the next sign-in, then Windows removes it."] : []));
            }
        }

        // RunOnceEx keeps one subkey per batch, each value a command with optional '|' fields.
        using var runOnceEx = root.OpenSubKey(CurrentVersion + @"\RunOnceEx");
        if (runOnceEx is null) return;
        foreach (var batch in runOnceEx.GetSubKeyNames())
        {
            using var batchKey = runOnceEx.OpenSubKey(batch);
            if (batchKey is null) continue;
            foreach (var valueName in batchKey.GetValueNames())
            {
                var raw = batchKey.GetValue(valueName)?.ToString();
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var (command, safeMode) = AutorunCommand.RunOnceExCommand(raw);
                if (command.Length == 0) continue;
                result.Items.Add(Make(AutorunArea.RegistryRun, prefix + "\\" + CurrentVersion + @"\RunOnceEx\" + batch,
                    NameOf(valueName), command, paths,
                    facts: safeMode ? ["Runs once, also in Safe Mode."] : ["Runs once, then Windows removes it."]));
            }
        }
    }

    private static void ReadStartupFolders(SourceResult result, InteractiveUser user, AutorunPaths paths)
    {
        var folders = new List<(string? Folder, bool Common)>
        {
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), true)
        };
        if (user.IsUsable) folders.Add((UserContext.GetStartupFolder(user), false));

        foreach (var (folder, common) in folders)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;
            try
            {
                // The switches sit beside the Run ones: the all users folder's under HKLM, the
                // personal folder's in that person's hive, one value per file name.
                using var switchRoot = common
                    ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    : OpenUserRoot(user);
                using var switches = switchRoot?.OpenSubKey(Approved + @"\StartupFolder");
                foreach (var file in Directory.EnumerateFiles(folder))
                {
                    var name = Path.GetFileName(file);
                    if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    var enabled = StartupApproval.IsEnabled(switches?.GetValue(name) as byte[]);
                    if (ShortcutResolver.IsShortcut(file))
                    {
                        var target = ShortcutResolver.Resolve(file);
                        var arguments = ShortcutResolver.ReadArguments(file);
                        var command = target.Path is null ? file
                            : "\"" + target.Path + "\"" + (arguments is null ? "" : " " + arguments);
                        var facts = new List<string> { "Shortcut: " + file };
                        if (target.AppUserModelId is not null) facts.Add("Opens the app " + target.AppUserModelId);
                        result.Items.Add(target.Path is null
                            ? new AutorunItem
                            {
                                Area = AutorunArea.StartupFolder, Location = folder,
                                Name = Path.GetFileNameWithoutExtension(file), Command = file,
                                PackagedApp = target.Kind == ShortcutTargetKind.PackagedApp,
                                Enabled = enabled,
                                Facts = facts
                            }
                            : Make(AutorunArea.StartupFolder, folder, Path.GetFileNameWithoutExtension(file), command, paths,
                                enabled: enabled, facts: facts, packaged: target.Kind == ShortcutTargetKind.PackagedApp));
                    }
                    else
                    {
                        result.Items.Add(Make(AutorunArea.StartupFolder, folder, name, "\"" + file + "\"", paths, enabled: enabled));
                    }
                }
            }
            catch (Exception ex) when (IsReadFailure(ex))
            {
                result.Warnings.Add("Could not read the " + (common ? "all users" : "personal") + " Startup folder.");
            }
        }
    }

    /// <summary>Winlogon's values: every program named in Shell, Userinit, Taskman and AppSetup.</summary>
    private static void ReadSignIn(SourceResult result, InteractiveUser user, AutorunPaths paths)
    {
        const string winlogon = WindowsNt + @"\Winlogon";
        void Read(RegistryKey? key, string prefix, bool userHive)
        {
            if (key is null) return;
            foreach (var valueName in new[] { "Shell", "Userinit", "Taskman", "AppSetup" })
            {
                var raw = key.GetValue(valueName)?.ToString();
                if (string.IsNullOrWhiteSpace(raw)) continue;
                foreach (var (part, isDefault) in AutorunRules.WinlogonEntries(valueName, raw, userHive, paths.WindowsDirectory))
                {
                    result.Items.Add(Make(AutorunArea.SignIn, prefix + "\\" + winlogon, valueName, part, paths,
                        windowsDefault: isDefault));
                }
            }
        }

        ReadMachine(result, RegistryView.Registry64, root =>
        {
            using var key = root.OpenSubKey(winlogon);
            Read(key, "HKLM", userHive: false);
        }, "the Windows sign-in settings");

        if (!user.IsUsable) return;
        try
        {
            using var root = OpenUserRoot(user);
            using var key = root?.OpenSubKey(winlogon);
            Read(key, user.RegistryPrefix, userHive: true);
        }
        catch (Exception ex) when (IsReadFailure(ex))
        {
            result.Warnings.Add("Could not read the personal sign-in settings of " + user.AccountName + ".");
        }
    }

    /// <summary>
    /// Image File Execution Options debuggers and silent-exit monitors: settings that run
    /// something else when a program starts or closes.
    /// </summary>
    private static void ReadRedirects(SourceResult result, AutorunPaths paths)
    {
        const string ifeo = WindowsNt + @"\Image File Execution Options";
        const string silentExit = WindowsNt + @"\SilentProcessExit";
        var refused = 0;
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            ReadMachine(result, view, root =>
            {
                var prefix = MachinePrefix(view);
                using (var options = root.OpenSubKey(ifeo))
                {
                    foreach (var program in options?.GetSubKeyNames() ?? [])
                    {
                        try
                        {
                            using var key = options!.OpenSubKey(program);
                            var debugger = key?.GetValue("Debugger")?.ToString();
                            if (string.IsNullOrWhiteSpace(debugger)) continue;
                            result.Items.Add(Make(AutorunArea.ProgramRedirect, prefix + "\\" + ifeo + "\\" + program, program,
                                debugger, paths, facts: ["Runs instead of " + program + " whenever " + program + " is started."]));
                        }
                        catch (Exception ex) when (IsReadFailure(ex))
                        {
                            refused++;
                        }
                    }
                }

                using var exits = root.OpenSubKey(silentExit);
                foreach (var program in exits?.GetSubKeyNames() ?? [])
                {
                    try
                    {
                        using var key = exits!.OpenSubKey(program);
                        var monitor = key?.GetValue("MonitorProcess")?.ToString();
                        if (string.IsNullOrWhiteSpace(monitor)) continue;
                        result.Items.Add(Make(AutorunArea.ProgramRedirect, prefix + "\\" + silentExit + "\\" + program, program,
                            monitor, paths, facts: ["Runs whenever " + program + " closes."]));
                    }
                    catch (Exception ex) when (IsReadFailure(ex))
                    {
                        refused++;
                    }
                }
            }, "the program redirect settings");
        }
        result.Counts["IFEO keys not readable"] = refused;
    }

    /// <summary>AppInit_DLLs in both views, AppCertDlls, and the size of Windows' KnownDLLs list.</summary>
    private static void ReadInjectedDlls(SourceResult result, AutorunPaths paths)
    {
        const string windowsKey = WindowsNt + @"\Windows";
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            ReadMachine(result, view, root =>
            {
                using var key = root.OpenSubKey(windowsKey);
                if (key is null) return;
                var loading = key.GetValue("LoadAppInit_DLLs") is int load && load != 0;
                foreach (var dll in AutorunRules.SplitDllList(key.GetValue("AppInit_DLLs")?.ToString()))
                {
                    result.Items.Add(Make(AutorunArea.DllInjection, MachinePrefix(view) + "\\" + windowsKey, dll, dll, paths,
                        extension: ".dll",
                        facts: [loading ? "AppInit_DLLs loading is on (LoadAppInit_DLLs = 1)." : "AppInit_DLLs loading is off, so Windows does not load it now."]));
                }
            }, "the AppInit_DLLs setting");
        }

        ReadMachine(result, RegistryView.Registry64, root =>
        {
            using (var certs = root.OpenSubKey(SessionManager + @"\AppCertDlls"))
            {
                foreach (var valueName in certs?.GetValueNames() ?? [])
                {
                    var dll = certs!.GetValue(valueName)?.ToString();
                    if (string.IsNullOrWhiteSpace(dll)) continue;
                    result.Items.Add(Make(AutorunArea.DllInjection, @"HKLM\" + SessionManager + @"\AppCertDlls", NameOf(valueName),
                        dll, paths, extension: ".dll", facts: ["Loaded into every program that starts another program."]));
                }
            }
            using var known = root.OpenSubKey(SessionManager + @"\KnownDLLs");
            if (known is not null) result.Counts["KnownDLLs"] = known.ValueCount;
        }, "the AppCertDlls setting");
    }

    // ---- Services and drivers -----------------------------------------------------------------

    /// <summary>
    /// Every service that is not turned off and every driver that starts at boot, with the system
    /// or automatically. A service hosted in svchost is judged by the DLL it loads, with svchost
    /// as the program that runs it.
    /// </summary>
    public static SourceResult ReadServicesAndDrivers(ModuleContext context, AutorunPaths paths, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(paths);
        var result = new SourceResult();

        var services = CimQuery.TryQuery(
            "SELECT Name, DisplayName, PathName, StartMode, StartName FROM Win32_Service", context.Logger, ModuleId);
        if (services is null)
        {
            result.Warnings.Add("Could not read the services.");
        }
        else
        {
            result.Counts["Services read"] = services.Count;
            foreach (var row in services)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var startMode = row.GetString("StartMode");
                if (!AutorunRules.IsListedServiceStart(startMode)) continue;
                var name = row.GetString("Name");
                if (string.IsNullOrWhiteSpace(name)) continue;
                var command = row.GetString("PathName");
                var facts = new List<string>
                {
                    "Shown as: " + (row.GetString("DisplayName") ?? name),
                    AutorunRules.StartModeWords(startMode) + ".",
                    "Runs as " + AutorunRules.AccountName(row.GetString("StartName")) + "."
                };
                var location = @"HKLM\" + ServicesKey + "\\" + name;
                var serviceDll = ServiceDll(name, paths);
                var item = serviceDll is null
                    ? Make(AutorunArea.Service, location, name, command, paths, facts: facts)
                    : Hosted(AutorunArea.Service, location, name, command, serviceDll, paths, facts);
                result.Items.Add(item);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        var drivers = CimQuery.TryQuery(
            "SELECT Name, DisplayName, PathName, StartMode FROM Win32_SystemDriver", context.Logger, ModuleId);
        if (drivers is null)
        {
            result.Warnings.Add("Could not read the drivers.");
        }
        else
        {
            result.Counts["Drivers read"] = drivers.Count;
            foreach (var row in drivers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var startMode = row.GetString("StartMode");
                if (!AutorunRules.IsListedDriverStart(startMode)) continue;
                var name = row.GetString("Name");
                if (string.IsNullOrWhiteSpace(name)) continue;
                var path = row.GetString("PathName");
                result.Items.Add(Make(AutorunArea.Driver, @"HKLM\" + ServicesKey + "\\" + name, name,
                    path is null ? null : "\"" + AutorunCommand.NormalizePath(path, paths.WindowsDirectory) + "\"", paths,
                    extension: ".sys",
                    facts: ["Shown as: " + (row.GetString("DisplayName") ?? name), AutorunRules.StartModeWords(startMode) + "."]));
            }
        }
        return result;
    }

    /// <summary>The ServiceDll a shared-process service loads, or null when it names none.</summary>
    private static string? ServiceDll(string name, AutorunPaths paths)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + name + @"\Parameters")
                            ?? Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + name);
            var dll = key?.GetValue("ServiceDll")?.ToString();
            return string.IsNullOrWhiteSpace(dll) ? null : AutorunCommand.NormalizePath(dll, paths.WindowsDirectory);
        }
        catch (Exception ex) when (IsReadFailure(ex))
        {
            return null;
        }
    }

    // ---- Scheduled tasks ---------------------------------------------------------------------

    /// <summary>
    /// Every scheduled task's actions, hidden ones included. A task that launches a program is
    /// judged by that program; one that loads a COM object by the DLL registered for it.
    /// </summary>
    /// <param name="skipFolder">Folders not worth descending into, or null to read them all.</param>
    public static SourceResult ReadScheduledTasks(ModuleContext context, AutorunPaths paths, CancellationToken cancellationToken,
        Func<string, bool>? skipFolder = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(paths);
        var result = new SourceResult();
        var records = new List<ScheduledTaskRecord>();
        var walk = TaskSchedulerCom.Walk(records.Add, context.Logger, ModuleId, cancellationToken, skipFolder);
        if (!walk.Available) result.Warnings.Add("Task Scheduler is not available, so scheduled tasks were not checked.");
        else if (walk.Failed) result.Warnings.Add("Could not read all of the scheduled tasks.");
        result.Counts["Scheduled tasks read"] = records.Count;

        foreach (var task in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.Items.AddRange(TaskItems(task, paths));
        }
        return result;
    }

    /// <summary>One item per action of a task.</summary>
    internal static IEnumerable<AutorunItem> TaskItems(ScheduledTaskRecord task, AutorunPaths paths)
    {
        var windowsFolder = IsWindowsTaskFolder(task.Folder);
        var definition = task.Xml is null ? null : TaskXml.Parse(task.Xml);
        if (definition is null)
        {
            yield return new AutorunItem
            {
                Area = AutorunArea.ScheduledTask, Location = task.Folder, Name = task.Name, Enabled = task.Enabled,
                Facts = ["Its definition could not be read."]
            };
            yield break;
        }

        var facts = new List<string>();
        if (definition.Triggers.Count > 0) facts.Add("Runs " + Words.List(definition.Triggers, 4) + ".");
        facts.Add("Runs as " + definition.RunAs + (definition.HighestPrivileges ? ", with the highest rights it can get." : "."));
        if (definition.Author is not null) facts.Add("Author: " + definition.Author);
        if (definition.Hidden) facts.Add("Hidden in Task Scheduler.");

        var index = 0;
        foreach (var action in definition.Actions)
        {
            index++;
            var name = definition.Actions.Count > 1 ? $"{task.Name} (action {index})" : task.Name;
            switch (action.Kind)
            {
                case TaskActionKind.LaunchProgram when !string.IsNullOrWhiteSpace(action.Command):
                {
                    var program = action.Command!.Trim();
                    var quoted = program.StartsWith('"') ? program : "\"" + program + "\"";
                    var command = string.IsNullOrWhiteSpace(action.Arguments) ? quoted : quoted + " " + action.Arguments;
                    var item = Make(AutorunArea.ScheduledTask, task.Folder, name, command, paths, enabled: task.Enabled,
                        facts: facts, workingDirectory: action.WorkingDirectory);
                    yield return windowsFolder && UnderWindows(item.ImagePath, paths) ? Default(item) : item;
                    break;
                }
                case TaskActionKind.ComObject:
                {
                    var dll = ComServer(action.ClassId, paths);
                    var comFacts = facts.Append("Loads the COM object " + action.ClassId + ".").ToList();
                    var item = dll is null
                        ? new AutorunItem
                        {
                            Area = AutorunArea.ScheduledTask, Location = task.Folder, Name = name, Enabled = task.Enabled,
                            Command = action.ClassId, Facts = comFacts
                        }
                        : Make(AutorunArea.ScheduledTask, task.Folder, name, "\"" + dll + "\"", paths, enabled: task.Enabled,
                            facts: comFacts, extension: ".dll");
                    yield return windowsFolder && (dll is null || UnderWindows(item.ImagePath, paths)) ? Default(item) : item;
                    break;
                }
                default:
                    yield return new AutorunItem
                    {
                        Area = AutorunArea.ScheduledTask, Location = task.Folder, Name = name, Enabled = task.Enabled,
                        Facts = facts.Append($"Does something {AppInfo.Name} does not recognise.").ToList()
                    };
                    break;
            }
        }
    }

    /// <summary>The DLL registered for a COM class, machine-wide.</summary>
    private static string? ComServer(string? classId, AutorunPaths paths)
    {
        if (string.IsNullOrWhiteSpace(classId)) return null;
        try
        {
            using var key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + classId.Trim() + @"\InprocServer32")
                            ?? Registry.ClassesRoot.OpenSubKey(@"CLSID\" + classId.Trim() + @"\LocalServer32");
            var server = key?.GetValue(null)?.ToString();
            if (string.IsNullOrWhiteSpace(server)) return null;
            var resolved = AutorunCommand.Resolve(server, FileExists, paths.SearchDirectories, paths.WindowsDirectory, ".dll");
            return resolved.Path;
        }
        catch (Exception ex) when (IsReadFailure(ex))
        {
            return null;
        }
    }

    // ---- WMI ---------------------------------------------------------------------------------

    /// <summary>
    /// Permanent WMI event consumers in root\subscription, with the filters bound to them. A
    /// consumer that runs a command or script and is not Windows' own is flagged.
    /// </summary>
    public static SourceResult ReadWmiSubscriptions(ModuleContext context, AutorunPaths paths, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(paths);
        const string ns = @"root\subscription";
        var result = new SourceResult();

        var consumers = CimQuery.TryQuery("SELECT * FROM __EventConsumer", context.Logger, ModuleId, ns);
        if (consumers is null)
        {
            result.Warnings.Add("Could not read the WMI event subscriptions.");
            return result;
        }
        cancellationToken.ThrowIfCancellationRequested();

        var filters = CimQuery.TryQuery("SELECT Name, Query FROM __EventFilter", context.Logger, ModuleId, ns) ?? [];
        result.Counts["WMI other filters"] = filters.Count(f => !AutorunRules.IsDefaultWmiFilter(f.GetString("Name")));
        var queries = filters
            .Where(f => f.GetString("Name") is not null)
            .GroupBy(f => f.GetString("Name")!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().GetString("Query"), StringComparer.OrdinalIgnoreCase);
        var bindings = CimQuery.TryQuery("SELECT Filter, Consumer FROM __FilterToConsumerBinding", context.Logger, ModuleId, ns) ?? [];

        foreach (var consumer in consumers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var className = consumer.GetString("__CLASS");
            var name = consumer.GetString("Name") ?? "(no name)";
            var isDefault = AutorunRules.IsDefaultWmiConsumer(className, name);
            var runs = className is "CommandLineEventConsumer" or "ActiveScriptEventConsumer";

            var facts = new List<string> { "Kind: " + (className ?? "unknown") };
            foreach (var binding in bindings.Where(b =>
                         string.Equals(AutorunRules.WmiReferenceName(b.GetString("Consumer")), name, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(AutorunRules.WmiReferenceClass(b.GetString("Consumer")), className, StringComparison.OrdinalIgnoreCase)))
            {
                var filter = AutorunRules.WmiReferenceName(binding.GetString("Filter"));
                if (filter is null) continue;
                facts.Add("Fires on filter " + filter + (queries.TryGetValue(filter, out var query) && query is not null ? ": " + query : "."));
            }
            if (!isDefault && !runs) facts.Add(AutorunRules.WmiConsumerReason(className));

            var flags = !isDefault && runs
                ? new[] { (AutorunFlag.HiddenCommand, AutorunRules.WmiConsumerReason(className)) }
                : Array.Empty<(AutorunFlag, string)>();

            var command = consumer.GetString("CommandLineTemplate") ?? consumer.GetString("ExecutablePath");
            var scriptFile = consumer.GetString("ScriptFileName");
            var item = command is not null || scriptFile is not null
                ? Make(AutorunArea.WmiSubscription, ns, name, command ?? "\"" + scriptFile + "\"", paths,
                    facts: facts, windowsDefault: isDefault, sourceFlags: flags)
                : new AutorunItem
                {
                    Area = AutorunArea.WmiSubscription, Location = ns, Name = name,
                    Command = consumer.GetString("ScriptText"), WindowsDefault = isDefault,
                    SourceFlags = flags, Facts = facts
                };
            result.Items.Add(item);
        }
        return result;
    }

    // ---- Browser extensions ------------------------------------------------------------------

    /// <summary>
    /// How many browser profiles and extensions the person signed in has, and the extensions
    /// Scam Shield would call worth a look.
    /// </summary>
    public static BrowserSummary ReadBrowserExtensions(ModuleContext context, InteractiveUser user, List<string> warnings,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(warnings);
        var local = UserContext.GetLocalAppData(user);
        var roaming = UserContext.GetRoamingAppData(user);
        var profiles = 0;
        var extensions = new List<BrowserExtension>();

        void Read(string what, Func<IEnumerable<BrowserExtension>> read)
        {
            try
            {
                extensions.AddRange(read());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                context.Logger.Debug($"Could not read {what}: {ex.Message}", ModuleId);
                warnings.Add($"Could not read {what}.");
            }
        }

        if (local is not null)
        {
            foreach (var (browser, folder) in BrowserExtensions.ChromiumBrowsers)
            {
                foreach (var (profileFolder, profile) in BrowserExtensions.ChromiumProfiles(Path.Combine(local, folder)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    profiles++;
                    Read($"{browser} ({profile})", () => BrowserExtensions.ReadChromium(browser, profileFolder, profile));
                }
            }
        }
        if (roaming is not null)
        {
            foreach (var (profileFolder, profile) in BrowserExtensions.FirefoxProfiles(roaming))
            {
                cancellationToken.ThrowIfCancellationRequested();
                profiles++;
                Read($"Firefox ({profile})", () => BrowserExtensions.ReadFirefox(profileFolder, profile));
            }
        }
        if (local is null && roaming is null)
            warnings.Add($"Could not reach {user.AccountName}'s browser settings, so browser extensions were not checked.");

        var flagged = extensions
            .Select(e => (Extension: e, Detail: ScamShieldModule.WarningReason(e)))
            .Where(x => x.Detail is not null)
            .Select(x => (x.Extension, x.Detail!))
            .ToList();
        return new BrowserSummary(profiles, extensions.Count, flagged);
    }

    // ---- Building items ------------------------------------------------------------------------

    /// <summary>
    /// One item from a command line: the program it runs, whether that file is there, and, for a
    /// rundll32 line, the DLL it runs with rundll32 as its host.
    /// </summary>
    internal static AutorunItem Make(AutorunArea area, string location, string name, string? command, AutorunPaths paths,
        bool enabled = true, IReadOnlyList<string>? facts = null, bool windowsDefault = false, string extension = ".exe",
        string? workingDirectory = null, bool packaged = false, IReadOnlyList<(AutorunFlag, string)>? sourceFlags = null)
    {
        var search = string.IsNullOrWhiteSpace(workingDirectory)
            ? paths.SearchDirectories
            : new[] { Environment.ExpandEnvironmentVariables(workingDirectory.Trim('"')) }.Concat(paths.SearchDirectories).ToList();
        var resolved = string.IsNullOrWhiteSpace(command)
            ? ResolvedCommand.None
            : AutorunCommand.Resolve(command, FileExists, search, paths.WindowsDirectory, extension);
        string? image = resolved.Path;
        string? host = null;
        var exists = resolved.Exists;

        // rundll32 runs a DLL; the DLL is what is judged, and rundll32 is named as its host.
        if (image is not null && AutorunCommand.SafeFileName(image).Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase)
            && AutorunCommand.Rundll32Target(resolved.Arguments) is { } library)
        {
            var dll = AutorunCommand.Resolve("\"" + library + "\"", FileExists, search, paths.WindowsDirectory, ".dll");
            if (dll.Path is not null)
            {
                host = image;
                image = dll.Path;
                exists = dll.Exists;
            }
        }

        return new AutorunItem
        {
            Area = area,
            Location = location,
            Name = name,
            Command = command,
            ImagePath = image,
            HostPath = host,
            File = image is null ? AutorunFileState.Unknown : exists ? AutorunFileState.Present : AutorunFileState.Missing,
            WindowsDefault = windowsDefault,
            PackagedApp = packaged || (image?.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) ?? false),
            Enabled = enabled,
            SourceFlags = sourceFlags ?? Array.Empty<(AutorunFlag, string)>(),
            Facts = facts ?? Array.Empty<string>()
        };
    }

    /// <summary>A service hosted in svchost: the DLL is judged, svchost is its host.</summary>
    private static AutorunItem Hosted(AutorunArea area, string location, string name, string? command, string dll,
        AutorunPaths paths, IReadOnlyList<string> facts)
    {
        var host = Make(area, location, name, command, paths, facts: facts);
        var resolved = AutorunCommand.Resolve("\"" + dll + "\"", FileExists, paths.SearchDirectories, paths.WindowsDirectory, ".dll");
        return new AutorunItem
        {
            Area = area,
            Location = location,
            Name = name,
            Command = command,
            ImagePath = resolved.Path,
            HostPath = host.ImagePath,
            File = resolved.Path is null ? AutorunFileState.Unknown : resolved.Exists ? AutorunFileState.Present : AutorunFileState.Missing,
            Facts = facts
        };
    }

    /// <summary>The same item, marked as Windows' own.</summary>
    private static AutorunItem Default(AutorunItem item) => new()
    {
        Area = item.Area, Location = item.Location, Name = item.Name, Command = item.Command,
        ImagePath = item.ImagePath, HostPath = item.HostPath, File = item.File, WindowsDefault = true,
        PackagedApp = item.PackagedApp, Enabled = item.Enabled, SourceFlags = item.SourceFlags, Facts = item.Facts
    };

    private static bool UnderWindows(string? path, AutorunPaths paths)
        => path is not null && path.StartsWith(paths.WindowsDirectory.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>The registry's unnamed default value has an empty name; it is shown as such.</summary>
    private static string NameOf(string valueName) => valueName.Length == 0 ? "(Default)" : valueName;

    private static bool IsReadFailure(Exception ex)
        => ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException;
}
