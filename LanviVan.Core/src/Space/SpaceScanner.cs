using System.Collections.Concurrent;
using System.Diagnostics;

namespace LanviVan.Core.Space;

/// <summary>
/// Reads a folder tree into a <see cref="SpaceNode"/> tree.
/// </summary>
/// <remarks>
/// <para>
/// Several workers share one stack of folders still to be read. A worker takes a folder, lists it,
/// turns each subfolder into a child node and pushes it onto the stack for any worker to take, and
/// tallies the files the folder directly contains.
/// </para>
/// <para>
/// A shared count of folders not yet finished tells the workers when the whole tree has been read.
/// Only then are the folders' own figures added up into totals, the children sorted by size and the
/// workers' results merged.
/// </para>
/// </remarks>
public sealed class SpaceScanner
{
    private readonly ISpaceSource _source;
    /// <summary>
    /// Creates a scanner that reads <paramref name="source"/>.
    /// </summary>
    /// <param name="source">The platform's folder reader.</param>
    public SpaceScanner(ISpaceSource source) => _source = source;

    /// <summary>Scans <paramref name="rootPath"/> on the thread pool.</summary>
    /// <param name="rootPath">The folder to scan; a drive root or a folder inside one.</param>
    /// <param name="options">What to record and how many threads to scan with; the defaults when omitted.</param>
    /// <param name="progress">Called as the scan goes on and once more when it is done.</param>
    /// <param name="cancellationToken">Stops the scan partway.</param>
    /// <returns>The finished scan.</returns>
    public Task<SpaceScan> ScanAsync(
        string rootPath, SpaceScanOptions options = null,
        IProgress<SpaceScanProgress> progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => Scan(rootPath, options, progress, cancellationToken), cancellationToken);

    /// <summary>Scans <paramref name="rootPath"/>, blocking until it is done.</summary>
    /// <remarks>
    /// Throws <see cref="OperationCanceledException"/> when <paramref name="cancellationToken"/> stops
    /// it; the partial tree is worthless.
    /// </remarks>
    /// <param name="rootPath">The folder to scan; a drive root or a folder inside one.</param>
    /// <param name="options">What to record and how many threads to scan with; the defaults when omitted.</param>
    /// <param name="progress">Called as the scan goes on and once more when it is done; may be null.</param>
    /// <param name="cancellationToken">Stops the scan partway.</param>
    /// <returns>The finished scan.</returns>
    public SpaceScan Scan(
        string rootPath, SpaceScanOptions options = null,
        IProgress<SpaceScanProgress> progress = null, CancellationToken cancellationToken = default)
    {
        options ??= new SpaceScanOptions();
        cancellationToken.ThrowIfCancellationRequested();
        var job = new Job(_source, NormalizeRoot(rootPath), options, cancellationToken);

        return job.Run(progress);
    }

    /// <summary>
    /// Makes <paramref name="path"/> a full path: a drive root keeps its trailing <c>\</c>, any other
    /// folder loses its trailing separator.
    /// </summary>
    /// <param name="path">A folder.</param>
    /// <returns>The drive root with a trailing <c>\</c>, or the full folder path without a trailing separator.</returns>
    public static string NormalizeRoot(string path)
    {
        var full = Path.GetFullPath(path is { Length: 2 } && path[1] == ':' ? path + '\\' : path);
        var drive = Path.GetPathRoot(full);
        // A path no longer than its root is the drive itself, so it keeps one trailing backslash;
        // "C:" becomes "C:\".
        return drive != null && full.Length <= drive.Length
            ? drive.EndsWith('\\') ? drive : drive + '\\'
            : Path.TrimEndingDirectorySeparator(full);
    }

    /// <summary>
    /// Everything one worker gathered. Keeping them apart while it works means nothing is locked and
    /// nothing is contended; they are merged once the whole tree has been read.
    /// </summary>
    private sealed class Worker(int keep)
    {
        private readonly int _keep = Math.Max(0, keep);

        /// <summary>How many links were met; they are neither followed nor counted.</summary>
        public long Links;

        /// <summary>Files that have been moved off to the cloud, counted again here.</summary>
        public long CloudOnlyFiles, CloudOnlyLogical, CloudOnlyFolders;

        /// <summary>What <see cref="ISpaceSource.List"/> reads into, reused for every folder.</summary>
        public readonly List<SpaceEntry> Buffer = new(256);

        /// <summary>Files, allocated bytes and logical bytes for each extension; folders have none.</summary>
        public readonly Dictionary<string, (long Files, long Allocated, long Logical)> Types = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The largest files so far, kept with the smallest of them on top so a bigger one pushes that
        /// out.
        /// </summary>
        public readonly PriorityQueue<SpaceFile, SpaceFile> Largest = new(SmallestFirst);

        /// <summary>The files that were asked about; collected as they are seen so no second scan is needed.</summary>
        public readonly List<SpaceFile> Watched = [];

        /// <param name="name">A file name whose extension is taken.</param>
        /// <param name="allocated">Bytes on disk the file takes; added to its extension's total.</param>
        /// <param name="logical">The file's own size; added to its extension's total, never below zero.</param>
        public void AddType(string name, long allocated, long logical)
        {
            var extension = SpaceRules.ExtensionOf(name);
            // Files with no extension share the empty key.
            var key = extension.IsEmpty ? string.Empty : extension.ToString();
            Types.TryGetValue(key, out var so_far);
            Types[key] = (so_far.Files + 1, so_far.Allocated + allocated, so_far.Logical + Math.Max(0, logical));
        }

        /// <summary>Keeps this file when it is among the <see cref="_keep"/> largest scanned so far.</summary>
        /// <param name="folder">The entry's parent folder, for the file's full path when it is kept.</param>
        /// <param name="entry">The file read from <paramref name="folder"/>.</param>
        /// <param name="allocated">Its size on disk; it is compared first and its logical size next.</param>
        public void OfferLargest(string folder, in SpaceEntry entry, long allocated)
        {
            if (_keep == 0) return;

            var logical = Math.Max(0, entry.Length);
            if (Largest.Count < _keep)
            {
                var kept = new SpaceFile(SpaceRules.Join(folder, entry.Name), allocated, logical);
                Largest.Enqueue(kept, kept);
                return;
            }
            Largest.TryPeek(out var smallest, out _);
            // A file that cannot beat the smallest kept one returns before its full path is built,
            // so most files cost no new string once the heap is full.
            if (allocated < smallest.Allocated || (allocated == smallest.Allocated && logical < smallest.Logical))
                return;

            var candidate = new SpaceFile(SpaceRules.Join(folder, entry.Name), allocated, logical);
            // Ties on both sizes are settled by the comparer's path order, so the same tree always
            // keeps the same files whatever order the workers saw them in.
            if (SmallestFirst.Compare(candidate, smallest) > 0)
                Largest.DequeueEnqueue(candidate, candidate);
        }

        /// <summary>Smallest allocated first, then smallest logical, then the name in reverse, so the same
        /// tree always keeps the same files.</summary>
        private static readonly IComparer<SpaceFile> SmallestFirst = Comparer<SpaceFile>.Create((a, b) =>
        {
            var byAllocated = a.Allocated.CompareTo(b.Allocated);
            if (byAllocated != 0) return byAllocated;
            var byLogical = a.Logical.CompareTo(b.Logical);
            return byLogical != 0 ? byLogical : string.Compare(b.Path, a.Path, StringComparison.OrdinalIgnoreCase);
        });
    }

    private sealed class Job(ISpaceSource source, string rootPath, SpaceScanOptions options, CancellationToken cancellation)
    {
        /// <summary>
        /// Folders of the watched files are held apart so most folders skip the per-file lookup; a
        /// watched path with no folder part is dropped from this set.
        /// </summary>
        private readonly HashSet<string> _watchFiles = new(options.WatchFiles, StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _watchFolders = new(options.WatchFiles
            .Select(Path.GetDirectoryName)
            .OfType<string>()
            .Select(SpaceScanner.NormalizeRoot), StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentStack<(SpaceNode Node, string Path)> _todo = new();
        /// <summary>
        /// A negative cluster size from the source is taken as zero.
        /// </summary>
        private readonly long _cluster = Math.Max(0, source.ClusterSize(rootPath));

        private long _pending;
        private volatile bool _stop;
        private long _filesSeen, _foldersSeen, _bytesSeen;

        public SpaceScan Run(IProgress<SpaceScanProgress> progress)
        {
            var watch = Stopwatch.StartNew();
            var root = new SpaceNode(rootPath, null);
            // The root counts as the one folder not yet finished; each pushed subfolder adds one
            // before it is pushed, so the count cannot reach zero while any folder is still
            // waiting on the stack.
            _pending = 1;
            _todo.Push((root, rootPath));

            var workers = Enumerable.Range(0, Math.Max(1, options.Parallelism))
                .Select(_ => new Worker(options.LargestFiles)).ToArray();
            var tasks = workers.Select(w =>
                Task.Factory.StartNew(() => Work(w), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)).ToArray();

            var interval = (int)Math.Max(10, options.ProgressInterval.TotalMilliseconds);
            // Waits in slices so progress is reported and cancellation noticed every interval;
            // with an interval under 10 ms the slice is 10 ms.
            while (!Task.WaitAll(tasks, interval))
            {
                // Setting the flag makes every worker leave its loop, even with folders left on
                // the stack, so the wait below ends soon after cancellation.
                if (cancellation.IsCancellationRequested) _stop = true;
                progress?.Report(Snapshot());
            }

            cancellation.ThrowIfCancellationRequested();
            // A worker can set the flag on its own when it sees cancellation, so the tree may be
            // incomplete even if the token check above did not throw.
            if (_stop) throw new OperationCanceledException(cancellation);

            AddUp(root);
            progress?.Report(Snapshot());

            return Merge(root, workers, watch.Elapsed);
        }

        private SpaceScanProgress Snapshot() =>
            new(Interlocked.Read(ref _filesSeen), Interlocked.Read(ref _foldersSeen), Interlocked.Read(ref _bytesSeen));

        private void Work(Worker worker)
        {
            var spin = new SpinWait();
            while (!_stop)
            {
                if (_todo.TryPop(out var next))
                {
                    var (node, path) = next;
                    spin.Reset();
                    // A folder that throws is marked unreadable, and the count below still drops
                    // for it, so the other workers are not left waiting on it forever.
                    try { List(worker, node, path); }
                    catch (Exception e) when (e is not OutOfMemoryException)
                    {
                        // Never strand the ones above this one, even if a broken machine threw at us.
                        node.CouldNotRead = true;
                    }
                    // Only the worker that brings the count to zero sees zero, and children are
                    // counted before their parent is decremented, so zero means every folder has
                    // been listed; stopping earlier could leave folders unread.
                    if (Interlocked.Decrement(ref _pending) == 0) return;
                    continue;
                }
                // The stack is empty, but other workers may still push subfolders, so only a zero
                // count lets this worker leave; otherwise it spins and looks again.
                if (Interlocked.Read(ref _pending) == 0) return;
                spin.SpinOnce(); // Everything is in somebody else's hands.
            }
        }

        private void List(Worker w, SpaceNode node, string path)
        {
            // The folder is left with no figures; Run throws afterwards, so the half-read tree is
            // never added up.
            if (cancellation.IsCancellationRequested) { _stop = true; return; }
            w.Buffer.Clear();
            var status = source.List(path, w.Buffer);
            Interlocked.Increment(ref _foldersSeen);

            // A folder that disappeared between being listed by its parent and being read keeps
            // zero figures and is not marked unreadable.
            if (status == SpaceListStatus.Gone) return;
            if (status != SpaceListStatus.Ok) { node.CouldNotRead = true; return; }

            bool watching = _watchFolders.Count > 0 && _watchFolders.Contains(path);
            long files = 0, allocated = 0, logical = 0;
            List<SpaceNode> children = null;
            for (int i = 0; i < w.Buffer.Count; i++)
            {
                var entry = w.Buffer[i];
                if (entry.IsDirectory)
                {
                    var child = new SpaceNode(entry.Name, node);
                    (children ??= []).Add(child);
                    // Links and cloud-only folders stay as childless nodes and are never pushed,
                    // so nothing under them is read or counted and a link cannot lead the scan
                    // round in a loop.
                    if (SpaceRules.IsLink(entry)) { child.Kind = SpaceNodeKind.Link; w.Links++; }
                    else if (SpaceRules.IsCloudOnlyFolder(entry)) { child.Kind = SpaceNodeKind.CloudOnly; w.CloudOnlyFolders++; }
                    else
                    {
                        // Raised before the push so a worker that pops and finishes the child
                        // cannot drop the count to zero while this folder is still being read.
                        Interlocked.Increment(ref _pending);
                        _todo.Push((child, SpaceRules.Join(path, entry.Name)));
                    }
                    continue;
                }

                if (SpaceRules.IsLink(entry)) { w.Links++; continue; }

                var cloud = SpaceRules.IsCloudOnly(entry.Attributes);
                // Cloud-only files are never asked for a compressed size, so the platform is not
                // made to fetch them back.
                var compressed = cloud || !SpaceRules.NeedsCompressedSize(entry)
                    ? null : source.CompressedSize(SpaceRules.Join(path, entry.Name));
                var onDisk = SpaceRules.Allocated(entry, _cluster, compressed);
                var size = Math.Max(0, entry.Length);

                files++;
                allocated += onDisk;
                logical += size;
                if (cloud)
                {
                    w.CloudOnlyFiles++;
                    w.CloudOnlyLogical += size;
                }

                w.AddType(entry.Name, onDisk, size);
                w.OfferLargest(path, entry, onDisk);
                if (watching)
                {
                    var full = SpaceRules.Join(path, entry.Name);
                    if (_watchFiles.Contains(full)) w.Watched.Add(new SpaceFile(full, onDisk, size));
                }

                // Cancellation is checked once every 1024 entries, on 1023, 2047 and so on, so a
                // very large folder can still be stopped partway without a check on every entry.
                if ((i & 0x3FF) == 0x3FF && cancellation.IsCancellationRequested) { _stop = true; return; }
            }

            // These are written only after the whole folder has been read and before the count
            // drops for it, so AddUp, which runs after every count is done, sees them complete.
            node.OwnFiles = files;
            node.OwnAllocated = allocated;
            node.OwnLogical = logical;
            node.ChildList = children;
            Interlocked.Add(ref _filesSeen, files);
            Interlocked.Add(ref _bytesSeen, allocated);
        }

        /// <summary>
        /// Turns what each folder holds of itself into what it and everything under it holds, and puts
        /// the children in order of size, after the scan has read the last of them.
        /// </summary>
        /// <remarks>
        /// The tree is first walked top-down into a list, which is then gone through backwards, so each
        /// folder is finished before its parent adds it up. Children are sorted here, once their totals
        /// are known.
        /// </remarks>
        private static void AddUp(SpaceNode root)
        {
            var order = new List<SpaceNode>();
            var todo = new Stack<SpaceNode>();
            todo.Push(root);
            while (todo.Count > 0)
            {
                var node = todo.Pop();
                order.Add(node);
                if (node.ChildList is { } children)
                    foreach (var child in children) todo.Push(child);
            }

            // Going backwards through a top-down order finishes every child before its parent, so
            // each parent adds totals that already include everything below.
            for (int i = order.Count - 1; i >= 0; i--)
            {
                var node = order[i];
                node.Allocated += node.OwnAllocated;
                node.Logical += node.OwnLogical;
                node.Files += node.OwnFiles;
                if (node.CouldNotRead) node.UnreadableFolders++;
                // Sorting here is safe because every child's totals are already final by the time
                // its parent comes up.
                node.ChildList?.Sort(LargestFirst);

                if (node.Parent is { } parent)
                {
                    parent.Allocated += node.Allocated;
                    parent.Logical += node.Logical;
                    parent.Files += node.Files;
                    // One for the child itself plus every folder under it; a folder with two leaf
                    // subfolders ends with Folders = 2.
                    parent.Folders += 1 + node.Folders;
                    parent.UnreadableFolders += node.UnreadableFolders;
                }
            }

            static int LargestFirst(SpaceNode a, SpaceNode b)
            {
                var byAllocated = b.Allocated.CompareTo(a.Allocated);
                return byAllocated != 0 ? byAllocated : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        private SpaceScan Merge(SpaceNode root, Worker[] workers, TimeSpan elapsed)
        {
            var types = new Dictionary<string, (long Files, long Allocated, long Logical)>(StringComparer.OrdinalIgnoreCase);
            foreach (var w in workers)
                foreach (var (extension, (files, allocated, logical)) in w.Types)
                {
                    types.TryGetValue(extension, out var so_far);
                    types[extension] = (so_far.Files + files, so_far.Allocated + allocated, so_far.Logical + logical);
                }

            // Each worker keeps its own best files, so the overall largest are among their union;
            // sorting it and taking the first LargestFiles gives the same result as a single
            // shared heap.
            var largest = workers.SelectMany(w => w.Largest.UnorderedItems.Select(x => x.Element))
                .OrderByDescending(f => f.Allocated).ThenByDescending(f => f.Logical).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                .Take(options.LargestFiles).ToList();

            var watched = new Dictionary<string, SpaceFile>(StringComparer.OrdinalIgnoreCase);
            // The same path seen twice keeps the later one.
            foreach (var w in workers)
                foreach (var file in w.Watched) watched[file.Path] = file;

            return new SpaceScan
            {
                Root = root,
                RootPath = rootPath,
                ClusterSize = _cluster,
                Links = workers.Sum(w => w.Links),
                CloudOnlyFiles = workers.Sum(w => w.CloudOnlyFiles),
                CloudOnlyLogical = workers.Sum(w => w.CloudOnlyLogical),
                CloudOnlyFolders = workers.Sum(w => w.CloudOnlyFolders),
                LargestFiles = largest,
                Extensions = types.Select(kv => new SpaceExtension(kv.Key.ToLowerInvariant(), kv.Value.Files, kv.Value.Allocated, kv.Value.Logical))
                    .OrderByDescending(e => e.Allocated).ThenBy(e => e.Extension, StringComparer.Ordinal).ToList(),
                WatchedFiles = watched,
                Elapsed = elapsed,
            };
        }
    }
}
