namespace LanviVan.Core.Jobs;

public sealed partial class JobStore
{
    /// <summary>
    /// Records which job is open, or that none is (<paramref name="jobId"/> null or blank), so the
    /// next start of the program picks the same job up again.
    /// </summary>
    /// <remarks>
    /// A failure is logged rather than thrown: the job itself is already saved, and losing the
    /// pointer only means the job has to be opened again by hand.
    /// </remarks>
    public void SetActive(string? jobId)
    {
        try
        {
            lock (_gate)
            {
                if (string.IsNullOrWhiteSpace(jobId))
                {
                    if (System.IO.File.Exists(ActivePath))
                    {
                        System.IO.File.Delete(ActivePath);
                    }
                    return;
                }

                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(ActivePath))!);
                // Written beside the target and moved over it, so a reader never sees half a pointer.
                var writing = ActivePath + ".tmp";
                System.IO.File.WriteAllText(writing, System.Text.Json.JsonSerializer.Serialize(new ActivePointer(jobId), Json));
                System.IO.File.Move(writing, ActivePath, overwrite: true);
            }
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            _logger?.Warning("Could not record which job is open.", LogId, ex.Message);
        }
    }
}
