/*
 * Reads and changes Windows Task Scheduler through late-bound COM calls on the "Schedule.Service"
 * object. Walk connects, opens the root folder and descends through its subfolders, turning each
 * task into a ScheduledTaskRecord for the caller's callback while counting tasks read and tasks
 * that could not be read. Find and SetEnabled go through WithTask, which opens a fresh connection,
 * looks up one folder and task, and turns a not-found error into a null task. Register opens or
 * creates the folder and registers a task from XML. Each COM object these methods fetch is
 * released in a finally block, and Find, SetEnabled and Register unwrap the reflection exception
 * so callers see the inner error.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Platform;

/// <summary>One scheduled task, which is all this tool ever needs to know about it.</summary>
[SuppressMessage("Maintainability", "CA1515:Consider making public types internal",
    Justification = "Public so that LanviVan.App, which is built separately, can use it.")]
public sealed record ScheduledTaskRecord(
    string Folder,
    string Name,
    bool Enabled,
    string? Xml)
{
    /// <summary>The task's full path, which is what the Windows tools show.</summary>
    public string Path => (Folder.EndsWith('\\') ? Folder : Folder + @"\") + Name;

    /// <summary>
    /// Splits <c>\Microsoft\...\Defragment Every Mon</c> into its folder and its name.
    /// </summary>
    public static (string Folder, string Name) Split(string path)
    {
        // Examples: "\A\B\Task" splits at the last backslash into ("\A\B", "Task"); "\Task" has
        // its slash at index 0, so the folder is "\"; "Task" with no slash also goes to the root
        // folder "\".
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var slash = path.LastIndexOf('\\');
        return slash < 0
            ? (@"\", path)
            : (slash == 0 ? @"\" : path[..slash], path[(slash + 1)..]);
    }
}

/// <summary>How a walk of Task Scheduler went, so a caller can tell "no tasks" from "could not look".</summary>
[SuppressMessage("Maintainability", "CA1515:Consider making public types internal",
    Justification = "Public so that LanviVan.App, which is built separately, can use it.")]
public sealed record TaskWalkResult(bool Available, bool Failed, int Read, int Unreadable);

/// <summary>
/// Reads and writes the Task Scheduler late-bound, so no interop assembly is brought in.
/// </summary>
[SupportedOSPlatform("windows")]
public static class TaskSchedulerCom
{
    /// <summary>TASK_ENUM_HIDDEN: include the tasks Windows itself keeps out of sight.</summary>
    public const int EnumHidden = 1;

    /// <summary>TASK_CREATE: register the task as a new one.</summary>
    public const int Create = 2;

    /// <param name="skipFolder">Folders not worth descending into.</param>
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types",
        Justification = "A task that cannot be read is skipped, because one unreadable task " +
        "should not cost the rest of the list, and is counted so that the caller can say so.")]
    public static TaskWalkResult Walk(Action<ScheduledTaskRecord> visit,
        ActionLogger? logger, string? moduleId, CancellationToken cancellationToken,
        Func<string, bool>? skipFolder = null)
    {
        ArgumentNullException.ThrowIfNull(visit);

        // Declared outside the try so the finally can release them whichever way the walk ends.
        object? service = null;
        object? root = null;
        // Captured by WalkFolder and also returned when the walk fails part way, so a failed
        // result still carries the counts reached.
        var read = 0;
        var unreadable = 0;

        void WalkFolder(object folder, int depth)
        {
            // OperationCanceledException is not among the caught types, so cancellation leaves
            // Walk entirely, with the finally still releasing root and service.
            cancellationToken.ThrowIfCancellationRequested();
            // The root is depth 0, so folders more than 32 levels below it are skipped without
            // being logged or counted.
            if (depth > 32)
            {
                return;
            }

            var folderPath = Invoke(folder, "Path", BindingFlags.GetProperty) as string ?? @"\";
            // A skipped folder loses both its own tasks and every folder beneath it.
            if (skipFolder?.Invoke(folderPath) == true)
            {
                return;
            }

            object? tasks = null;
            try
            {
                // EnumHidden makes GetTasks include hidden tasks; the collection is 1-based, so
                // the loop runs from 1 to Count.
                tasks = Invoke(folder, "GetTasks", BindingFlags.InvokeMethod, EnumHidden);
                var count = tasks is null ? 0 : Convert.ToInt32(Invoke(tasks, "Count", BindingFlags.GetProperty));
                for (var index = 1; index <= count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    object? task = null;
                    try
                    {
                        // tasks cannot be null here, because a null collection gives a count of 0
                        // and the loop never runs.
                        task = Invoke(tasks!, "Item", BindingFlags.GetProperty, index);
                        if (task is null)
                        {
                            continue;
                        }
                        // Counted before Record runs, so a task that fails while being read ends
                        // up in both read and unreadable; exceptions of the caught types thrown by
                        // visit are counted as unreadable too.
                        read++;
                        visit(Record(task, folderPath));
                    }
                    catch (Exception ex) when (
                        ex is COMException or TargetInvocationException
                              or InvalidCastException or UnauthorizedAccessException)
                    {
                        unreadable++;
                        logger?.Debug("Skipped a scheduled task in " + folderPath + ": " +
                            (ex.InnerException ?? ex).Message, moduleId);
                    }
                    finally
                    {
                        Release(task);
                    }
                }
            }
            catch (Exception ex) when (
                ex is COMException or TargetInvocationException
                      or InvalidCastException or UnauthorizedAccessException)
            {
                // A folder whose task list cannot be fetched adds only one to unreadable, however
                // many tasks it holds, and its subfolders are still walked.
                unreadable++;
                logger?.Debug("Could not list the tasks in " + folderPath + ": " +
                    (ex.InnerException ?? ex).Message, moduleId);
            }
            finally
            {
                Release(tasks);
            }

            object? subFolders = null;
            try
            {
                // 0 is the flags argument GetFolders takes.
                subFolders = Invoke(folder, "GetFolders", BindingFlags.InvokeMethod, 0);
                var count = subFolders is null ? 0 : Convert.ToInt32(Invoke(subFolders, "Count", BindingFlags.GetProperty));
                for (var index = 1; index <= count; index++)
                {
                    object? sub = null;
                    try
                    {
                        sub = Invoke(subFolders!, "Item", BindingFlags.GetProperty, index);
                        if (sub is not null)
                        {
                            WalkFolder(sub, depth + 1);
                        }
                    }
                    catch (Exception ex) when (
                        ex is COMException or TargetInvocationException
                              or InvalidCastException or UnauthorizedAccessException)
                    {
                        // Folder failures are only logged, not counted in unreadable; this also
                        // catches a subfolder whose Path cannot be read, since that read sits
                        // outside WalkFolder's own try blocks.
                        logger?.Debug("Could not open a task folder under " + folderPath + ": " +
                            (ex.InnerException ?? ex).Message, moduleId);
                    }
                    finally
                    {
                        Release(sub);
                    }
                }
            }
            catch (Exception ex) when (
                ex is COMException or TargetInvocationException
                      or InvalidCastException or UnauthorizedAccessException)
            {
                logger?.Debug("Could not list the folders under " + folderPath + ": " +
                    (ex.InnerException ?? ex).Message, moduleId);
            }
            finally
            {
                Release(subFolders);
            }
        }

        try
        {
            // A null service means the ProgID is missing or no instance was made, reported as
            // Available false so callers can tell it apart from a failed read.
            service = Connect();
            if (service is null)
            {
                return new TaskWalkResult(Available: false, Failed: false, 0, 0);
            }
            root = Invoke(service, "GetFolder", BindingFlags.InvokeMethod, @"\");
            if (root is not null)
            {
                WalkFolder(root, 0);
            }
        }
        catch (Exception ex) when (
            ex is COMException or TargetInvocationException
                  or InvalidCastException or UnauthorizedAccessException)
        {
            // Reached when connecting or opening the root fails, or when reading the root's Path
            // throws; the result keeps whatever counts were reached.
            logger?.Warning("Could not read Task Scheduler.", moduleId,
                (ex.InnerException ?? ex).Message);
            return new TaskWalkResult(Available: true, Failed: true, read, unreadable);
        }
        finally
        {
            Release(root);
            Release(service);
        }

        return new TaskWalkResult(Available: true, Failed: false, read, unreadable);
    }

    /// <summary>
    /// Finds one task by its full path, or <c>null</c> when it is not there, so an action can
    /// re-check a task Task Scheduler's walk said was present and so not act on a task that has
    /// moved on since.
    /// </summary>
    public static ScheduledTaskRecord? Find(string path)
    {
        var (folderPath, name) = ScheduledTaskRecord.Split(path);
        // Record runs inside the callback, before WithTask releases the task, so the task's
        // properties are read while the reference is still held.
        return WithTask(folderPath, name, task => task is null ? null : Record(task, folderPath));
    }

    /// <summary>Enables or disables one task, and throws when it is no longer there.</summary>
    public static void SetEnabled(string path, bool enabled)
    {
        var (folderPath, name) = ScheduledTaskRecord.Split(path);
        // WithTask needs a result type, so the callback returns null; the
        // InvalidOperationException it throws is not caught by WithTask and reaches the caller.
        WithTask<object?>(folderPath, name, task =>
        {
            if (task is null)
            {
                throw new InvalidOperationException("The task " + path + " is not there any more.");
            }
            Invoke(task, "Enabled", BindingFlags.SetProperty, enabled);
            return null;
        });
    }

    /// <summary>
    /// Writes one task from its XML definition.
    /// </summary>
    /// <remarks>
    /// The folder is created if it is not there.
    /// </remarks>
    public static void Register(string path, string xml, string? userId, int logonType)
    {
        // path is checked by Split on the next line.
        ArgumentException.ThrowIfNullOrWhiteSpace(xml);
        var (folderPath, name) = ScheduledTaskRecord.Split(path);

        object? service = null;
        object? folder = null;
        object? registered = null;
        try
        {
            service = Connect() ?? throw new InvalidOperationException("Task Scheduler is not available.");

            try
            {
                // Only a not-found error leads to creating the folder; any other failure goes on
                // to the outer handler.
                folder = Invoke(service, "GetFolder", BindingFlags.InvokeMethod, folderPath);
            }
            catch (Exception ex) when (IsNotFound(ex))
            {
                var root = Invoke(service, "GetFolder", BindingFlags.InvokeMethod, @"\");
                try
                {
                    // CreateFolder is given the path without its leading backslash and
                    // Type.Missing for the optional security descriptor; the root reference is
                    // released whether or not creation succeeds.
                    folder = Invoke(root!, "CreateFolder", BindingFlags.InvokeMethod,
                        folderPath.TrimStart('\\'), Type.Missing);
                }
                finally
                {
                    Release(root);
                }
            }

            // Arguments are name, XML, flags, user, password, logon type and security descriptor;
            // a null userId becomes Type.Missing so that optional argument is left out, as are the
            // password and security descriptor.
            registered = Invoke(folder!, "RegisterTask", BindingFlags.InvokeMethod,
                name, xml, Create, userId ?? (object)Type.Missing, Type.Missing, logonType, Type.Missing);
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            // Rethrows the COM error itself with its original stack trace; the throw that follows
            // is never reached but makes the block end in a throw for the compiler.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
            throw;
        }
        finally
        {
            Release(registered);
            Release(folder);
            Release(service);
        }
    }

    /// <summary>
    /// Each call opens and releases its own connection, folder and task, so use must finish with
    /// the task before returning and must not keep it. A missing folder or task reaches use as
    /// null, leaving the caller to decide whether that is an error.
    /// </summary>
    private static T WithTask<T>(string folderPath, string name, Func<object?, T> use)
    {
        object? service = null;
        object? folder = null;
        object? task = null;
        try
        {
            service = Connect() ?? throw new InvalidOperationException("Task Scheduler is not available.");
            try
            {
                folder = Invoke(service, "GetFolder", BindingFlags.InvokeMethod, folderPath);
                task = folder is null ? null : Invoke(folder, "GetTask", BindingFlags.InvokeMethod, name);
            }
            catch (TargetInvocationException tie) when (tie.InnerException is COMException com && IsNotFound(com))
            {
                // Only not-found is treated as absence; other COM failures are unwrapped by the
                // outer catch.
                task = null;
            }
            return use(task);
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
            throw;
        }
        finally
        {
            Release(task);
            Release(folder);
            Release(service);
        }
    }

    private static bool IsNotFound(COMException ex)
    {
        return ex.HResult is -2147024893 or -2147024894;   // ERROR_PATH_NOT_FOUND / ERROR_FILE_NOT_FOUND
    }

    internal static bool IsNotFound(Exception ex)
    {
        // Accepts both the reflection wrapper and a bare COMException, so catch filters work
        // whichever form reaches them.
        if (ex is TargetInvocationException { InnerException: COMException tie } && IsNotFound(tie))
        {
            return true;
        }
        return ex is COMException com && IsNotFound(com);
    }

    /// <summary>
    /// Builds a task record, its XML definition included.
    /// </summary>
    private static ScheduledTaskRecord Record(object task, string folderPath)
    {
        // Name falls back to "(unnamed)", Enabled is false unless the property returns a boolean
        // true, and Xml may be null; the folder comes from the caller rather than from the task.
        var name = Invoke(task, "Name", BindingFlags.GetProperty) as string ?? "(unnamed)";
        var enabled = Invoke(task, "Enabled", BindingFlags.GetProperty) is true;
        var xml = Invoke(task, "Xml", BindingFlags.GetProperty) as string;

        return new ScheduledTaskRecord(folderPath, name, enabled, xml);
    }

    private static object? Connect()
    {
        // GetTypeFromProgID returns null when the ProgID is not registered, which Walk reports as
        // unavailable.
        var type = Type.GetTypeFromProgID("Schedule.Service");
        var service = type is null ? null : Activator.CreateInstance(type);
        if (service is null)
        {
            return null;
        }
        // Connect is called with no arguments, so the connection uses its default server and
        // credentials; it must succeed before any folder can be opened.
        Invoke(service, "Connect", BindingFlags.InvokeMethod);
        return service;
    }

    /// <summary>
    /// Late-bound calls report failures as a TargetInvocationException around the underlying
    /// exception, which is why the callers unwrap InnerException.
    /// </summary>
    private static object? Invoke(object target, string name, BindingFlags flags, params object?[] args)
        => target.GetType().InvokeMember(name, flags, Type.DefaultBinder, target, args);

    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types",
        Justification = "Releasing a reference should never be the reason something fails.")]
    private static void Release(object? com)
    {
        try
        {
            // FinalReleaseComObject drops every reference the runtime wrapper holds, so the object
            // must not be used afterwards; values that are not COM objects are left alone.
            if (com is not null && Marshal.IsComObject(com))
            {
                Marshal.FinalReleaseComObject(com);
            }
        }
        catch (ArgumentException)
        {
        }
        catch (InvalidComObjectException)
        {
        }
    }
}
