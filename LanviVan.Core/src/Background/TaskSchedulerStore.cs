/*
 * Reads, registers and deletes scheduled tasks through the Windows Task Scheduler COM service,
 * opening a fresh connection on each call and releasing it in a finally block. ReadXml and Delete
 * treat a missing folder or task as absence rather than as an error, using IsNotFound to classify
 * both direct and reflection-wrapped exceptions. Register creates the target folder under the root
 * when it is missing, then creates or updates the task. Delete also removes the folder once it
 * holds no tasks, hidden ones included, and no subfolders.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LanviVan.Core.Background
{
    /// <summary>
    /// Windows Task Scheduler COM adapter (Schedule.Service). Schedule.Service is late-bound
    /// (dynamic) rather than referenced via PIA.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class TaskSchedulerStore : IScheduledTaskStore
    {
        // TASK_CREATE_OR_UPDATE; TASK_LOGON_INTERACTIVE_TOKEN runs the task as the interactive user.
        private const int TaskCreateOrUpdate = 6;
        private const int TaskLogonInteractiveToken = 3;

        // TASK_ENUM_HIDDEN — include hidden tasks.
        private const int TaskEnumHidden = 1;

        public string ReadXml(string folderPath, string name)
        {
            dynamic service = Connect();
            try
            {
                dynamic folder = service.GetFolder(folderPath);
                dynamic task = folder.GetTask(name);
                return (string)task.Xml;
            }
            catch (Exception ex) when (IsNotFound(ex))
            {
                // A missing folder or task yields null instead of an exception, so callers can use
                // this to test whether a task is present.
                return null;
            }
            finally
            {
                Release(service);
            }
        }

        public void Register(string folderPath, string name, string xml)
        {
            dynamic service = Connect();
            try
            {
                dynamic folder;
                try
                {
                    folder = service.GetFolder(folderPath);
                }
                catch (Exception ex) when (IsNotFound(ex))
                {
                    // Folder paths are created relative to the root, so the leading backslash is
                    // trimmed; for example "\LanviVan" becomes "LanviVan".
                    dynamic root = service.GetFolder(@"\");
                    folder = root.CreateFolder(folderPath.TrimStart('\\'), null);
                }

                // With flag 6 an existing task of the same name is replaced instead of causing a
                // failure, and the null user, password and security descriptor arguments combine
                // with the interactive-token logon.
                folder.RegisterTask(name, xml, TaskCreateOrUpdate, null, null, TaskLogonInteractiveToken, null);
            }
            catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Callers see the underlying COM or IO exception instead of the reflection wrapper
                // that late-bound calls can produce.
                throw ex.InnerException;
            }
            finally
            {
                Release(service);
            }
        }

        public bool Delete(string folderPath, string name)
        {
            dynamic service = Connect();
            try
            {
                dynamic folder;
                try
                {
                    folder = service.GetFolder(folderPath);
                }
                catch (Exception ex) when (IsNotFound(ex))
                {
                    // Returning true keeps Delete idempotent: nothing to remove counts as success.
                    return true; // folder already absent
                }

                try
                {
                    folder.DeleteTask(name, 0);
                }
                catch (Exception ex) when (IsNotFound(ex))
                {
                    // task already absent — fall through to try folder removal
                }

                // Best-effort: remove the now-empty folder so it doesn't linger.
                try
                {
                    // Passing the hidden flag makes hidden tasks count, so a folder holding only
                    // hidden tasks is kept.
                    dynamic remaining = folder.GetTasks(TaskEnumHidden);
                    dynamic subFolders = folder.GetFolders(0);
                    if (((int)remaining.Count) == 0 && ((int)subFolders.Count) == 0)
                    {
                        dynamic parent = service.GetFolder(@"\");
                        parent.DeleteFolder(folderPath.TrimStart('\\'), 0);
                    }
                }
                catch (Exception ex) when (ex is COMException || ex is UnauthorizedAccessException)
                {
                    // folder removal best-effort; not worth failing the uninstall over
                }

                // Every path that does not throw reports true; other failures from GetFolder or
                // DeleteTask propagate to the caller.
                return true;
            }
            finally
            {
                Release(service);
            }
        }

        private static dynamic Connect()
        {
            // With throwOnError, a machine without the Task Scheduler ProgID throws here instead
            // of returning a null type.
            Type type = Type.GetTypeFromProgID("Schedule.Service", throwOnError: true);
            dynamic service = Activator.CreateInstance(type);
            // Connect with no arguments targets the local computer as the current user.
            service.Connect();
            return service;
        }

        private static void Release(object com)
        {
            if (com != null && Marshal.IsComObject(com))
            {
                // FinalReleaseComObject drops every runtime reference at once, so the service
                // object must not be used after Release; each public method therefore connects
                // anew.
                Marshal.FinalReleaseComObject(com);
            }
        }

        // HRESULTs Schedule.Service returns when an item is missing:
        //   0x80070002  FileNotFoundException
        //   0x80070003  DirectoryNotFoundException
        // A TargetInvocationException is unwrapped to its inner exception before classifying.
        internal static bool IsNotFound(Exception ex)
        {
            // For example, a TargetInvocationException wrapping a COMException with HRESULT
            // 0x80070002 is classified by the inner exception and counts as not found.
            Exception actual = ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null
                ? tie.InnerException
                : ex;
            int hr = actual.HResult;
            // Both the HRESULT and the exception type are checked, so a missing item is recognised
            // whether it surfaces as a COMException or as a mapped IO exception.
            return hr == unchecked((int)0x80070002)
                || hr == unchecked((int)0x80070003)
                || actual is System.IO.FileNotFoundException
                || actual is System.IO.DirectoryNotFoundException;
        }
    }
}
