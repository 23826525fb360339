using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace CyleTix.Win7Shield;

/// <summary>
/// What the engine did, as an event rather than as a console line.
/// </summary>
public sealed record ShieldEvent(
    DateTime Utc,
    ShieldEventKind Kind,
    string Path,
    string Threat,
    string Action,
    string Detail);

/// <summary>
/// Thrown when the scanner cannot run. A file that could not be scanned is never
/// treated as clean; it is retried or reported as unscanned.
/// </summary>
public sealed class ScannerUnavailableException : Exception
{
    public ScannerUnavailableException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Every policy decision the engine makes, injected.
/// </summary>
public sealed class ShieldOptions
{
    /// <summary>Watched roots, re-read on each drive reconciliation (removable media changes).</summary>
    public Func<IReadOnlyList<string>> ListRoots { get; set; } = () => [];

    /// <summary>Full scan of one file. Returns a threat name, or <c>null</c> for clean.</summary>
    public Func<string, string?> Scan { get; set; } = _ => null;

    /// <summary>
    /// This is part of the clean-cache key. A new scanner version makes every cached clean result
    /// stale.
    /// </summary>
    public Func<string> ScannerVersion { get; set; } = () => "";

    /// <summary>Quarantine one file with that threat name.</summary>
    public Func<string, string, QuarantineOutcome> Quarantine { get; set; } =
        (_, _) => QuarantineOutcome.Refused;

    /// <summary>
    /// End one process tree by pid, returning whether it was ended.
    /// </summary>
    public Func<int, string, bool> Terminate { get; set; } = (_, _) => false;

    /// <summary>End every process whose main image is this path.</summary>
    public Func<string, int> TerminateByImage { get; set; } = _ => 0;

    public Action<ShieldEvent> Report { get; set; } = _ => { };

    /// <summary>Which paths are scanned and which may be remediated.</summary>
    public ShieldPolicy Policy { get; set; } =
        new(Environment.GetFolderPath(Environment.SpecialFolder.Windows), []);

    /// <summary>How long a path must be quiet before it is scanned (a write, then its close).</summary>
    public int DebounceMs { get; set; } = 750;

    /// <summary>The longest a file may stay "still being written" before it is scanned anyway,
    /// so a constantly-updating file cannot starve the queue.</summary>
    public int MaxWriteWaitMs { get; set; } = 30_000;

    /// <summary>Retry delay for a file that is locked or could not be scanned yet.</summary>
    public int RetryMs { get; set; } = 2000;

    /// <summary>
    /// This counts retries per pending file. Once the count is reached, the file is reported
    /// unscanned instead of retried.
    /// </summary>
    public int MaxAttempts { get; set; } = 10;

    /// <summary>How often removable media is reconciled, and the sweep that recovers events
    /// a full queue lost.</summary>
    public int DrivePollMs { get; set; } = 3000;

    /// <summary>Above this many pending files, new ones are not enqueued one by one while they
    /// arrive - a sweep is scheduled instead, which re-derives them from disk.</summary>
    public int MaxPending { get; set; } = 20_000;

    /// <summary>Worker threads draining the queue.</summary>
    public int Workers { get; set; } = 2;
}

/// <summary>
/// On-access protection built on file system watchers: changed files are debounced and
/// scanned, detections in user folders are quarantined, detections in Windows files are
/// only reported, and roots are swept again when a drive arrives or events are lost.
/// </summary>
public sealed class ShieldEngine : IDisposable
{
    private readonly ShieldOptions _options;

    private readonly object _gate = new();
    /// <summary>
    /// Keys are case-insensitive, as Windows paths are, so one file seen under two casings shares
    /// one entry.
    /// </summary>
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);

    // Path -> (length, lastWrite ticks, scanner version) of files already known clean, so a
    // constantly-rewritten file is not rescanned while it is unchanged.
    private readonly ConcurrentDictionary<string, (long Length, long Ticks, string Version)> _clean =
        new(StringComparer.OrdinalIgnoreCase);

    // Folders to sweep: new media and the files a watcher buffer lost.
    private readonly BlockingCollection<Sweep> _sweeps = new();

    private readonly ManualResetEventSlim _stopping = new();
    private readonly List<Thread> _threads = [];

    /// <summary>
    /// These counters are written with Interlocked from worker and pool threads, and read the same
    /// way.
    /// </summary>
    private long _scanned;
    private long _detections;
    private long _unscanned;

    // When the pending queue overflowed; the drive loop sweeps from this time once the
    // queue has drained.
    private DateTime _pendingOverflowUtc = DateTime.MinValue;

    private bool _started;

    public ShieldEngine(ShieldOptions options)
    {
        _options = options;
    }

    public long FilesScanned => Interlocked.Read(ref _scanned);

    public long Detections => Interlocked.Read(ref _detections);

    public long Unscanned => Interlocked.Read(ref _unscanned);

    public IReadOnlyList<string> WatchedRoots
    {
        get
        {
            lock (_gate)
            {
                return _watchers.Keys.ToArray();
            }
        }
    }

    /// <summary>
    /// Start watching what exists now plus every removable drive that appears later.
    /// </summary>
    public void Start()
    {
        // A second Start is ignored. The flag is not locked, so Start is expected to be called
        // from one thread.
        if (_started)
        {
            return;
        }
        _started = true;

        // The initial roots are watched but not swept, so at startup only files that change from
        // now on are scanned.
        ReconcileDrives(sweepArrivals: false);

        for (int i = 0; i < _options.Workers; i++)
        {
            Begin(ScanLoop, "CyleTix-Shield-Scan");
        }
        Begin(SweepLoop, "CyleTix-Shield-Sweep");
        Begin(DriveLoop, "CyleTix-Shield-Drives");
    }

    private void Begin(ThreadStart body, string name)
    {
        var thread = new Thread(body)
        {
            IsBackground = true,
            Name = name,
            Priority = ThreadPriority.BelowNormal,
        };
        _threads.Add(thread);
        thread.Start();
    }

    /// <summary>
    /// A process is starting: its image is scanned, and a detected process that may be
    /// remediated is ended and its file quarantined.
    /// </summary>
    public void OnProcessStarted(int pid, string image)
    {
        if (_stopping.IsSet)
        {
            return;
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                ScanProcess(pid, image);
            }
            catch (Exception error) when (
                error is IOException or UnauthorizedAccessException or
                    ScannerUnavailableException or ArgumentException or
                    NotSupportedException or InvalidOperationException)
            {
                NoteUnscanned(image, "process start: " + error.GetType().Name);
            }
        });
    }

    private void ScanProcess(int pid, string image)
    {
        // A path outside the scan scope is scanned only when it may not be remediated. This means
        // Windows images are still checked, and are only reported.
        if (!_options.Policy.ShouldScan(image))
        {
            // Outside the scanned scope, only files that may not be remediated (Windows
            // files) are still checked, and those are only reported.
            if (_options.Policy.MayRemediate(image))
            {
                return;
            }
        }

        string? threat = ScanCached(image);
        if (threat is null)
        {
            return;
        }
        Interlocked.Increment(ref _detections);

        if (!_options.Policy.MayRemediate(image))
        {
            Emit(ShieldEventKind.Detection, image, threat, "Reported",
                "Running Windows file: not ended or moved automatically");
            return;
        }

        // The process is ended before the quarantine because a running image is normally held
        // open.
        bool ended = _options.Terminate(pid, image);
        Emit(ShieldEventKind.ProcessBlocked, image, threat,
            ended ? "ProcessEnded" : "ProcessNotEnded", "The process started before it was scanned");
        Remediate(image, threat, "process start");
    }

    /// <summary>
    /// Bring the watcher set in line with the current roots. Watchers of vanished roots
    /// are dropped; a newly arrived root is watched and, when asked, swept.
    /// </summary>
    private void ReconcileDrives(bool sweepArrivals)
    {
        IReadOnlyList<string> roots;
        try
        {
            roots = _options.ListRoots();
        }
        catch (IOException)
        {
            return;
        }

        List<string> removed;
        // The vanished roots are copied under the lock. DropWatcher takes the lock again for
        // itself.
        lock (_gate)
        {
            removed = _watchers.Keys
                .Where(r => !roots.Contains(r, StringComparer.OrdinalIgnoreCase))
                .ToList();
        }
        foreach (string root in removed)
        {
            DropWatcher(root);
            Emit(ShieldEventKind.DriveRemoved, root, "", "", "");
        }

        foreach (string root in roots)
        {
            bool known;
            lock (_gate)
            {
                known = _watchers.ContainsKey(root);
            }
            if (known)
            {
                continue;
            }

            // Only a watcher that actually started gets swept. A root that failed is tried again
            // on the next reconciliation.
            if (AddWatcher(root) && sweepArrivals)
            {
                Emit(ShieldEventKind.DriveArrived, root, "", "Sweeping", "");
                QueueSweep(new Sweep { Root = root, Reason = "drive arrival" });
            }
        }
    }

    private bool AddWatcher(string root)
    {
        FileSystemWatcher? watcher = null;
        try
        {
            watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                InternalBufferSize = 64 * 1024,
                // Attribute-only notifications are not watched; they would only add events.
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                               NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            watcher.Created += (_, e) => Enqueue(e.FullPath, "create");
            watcher.Changed += (_, e) => Enqueue(e.FullPath, "write");
            watcher.Renamed += (_, e) => Enqueue(e.FullPath, "rename");
            // The watcher reports a buffer overflow or a lost directory through this event instead
            // of delivering the lost changes.
            watcher.Error += (_, e) => OnWatcherError(root, e.GetException());
            watcher.EnableRaisingEvents = true;

            lock (_gate)
            {
                // Once Dispose has begun dropping the watchers, a watcher made now is not kept.
                if (_stopping.IsSet)
                {
                    watcher.Dispose();
                    return false;
                }
                _watchers[root] = watcher;
            }
            return true;
        }
        catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException)
        {
            watcher?.Dispose();
            // A drive that vanishes mid-setup, or a path that is not a directory: recorded
            // and retried by the next reconciliation rather than taking the service down.
            Emit(ShieldEventKind.Monitoring, root, "", "NotWatched", error.GetType().Name);
            return false;
        }
    }

    private void DropWatcher(string root)
    {
        FileSystemWatcher? watcher;
        lock (_gate)
        {
            if (!_watchers.TryGetValue(root, out watcher))
            {
                return;
            }
            _watchers.Remove(root);
        }
        try
        {
            watcher.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void OnWatcherError(string root, Exception error)
    {
        // The buffer overflowed or the directory went away. The watcher is recreated and
        // the recent changes under its root are swept again.
        DateTime since = DateTime.UtcNow.AddMinutes(-2);
        Emit(ShieldEventKind.Monitoring, root, "", "Rechecking", error.GetType().Name);
        DropWatcher(root);
        if (AddWatcher(root) && !_stopping.IsSet)
        {
            QueueSweep(new Sweep { Root = root, ChangedSinceUtc = since, Reason = "lost events" });
        }
    }

    private void Enqueue(string path, string reason)
    {
        if (_stopping.IsSet || !_options.Policy.ShouldScan(path))
        {
            return;
        }

        DateTime now = DateTime.UtcNow;
        lock (_gate)
        {
            // A repeat event pushes the due time out by the debounce, but never past First plus
            // MaxWriteWaitMs. For example, with writes every 500 ms from time 0, the file is still
            // scanned at 30,000 ms.
            if (_pending.TryGetValue(path, out Pending? existing))
            {
                DateTime due = now.AddMilliseconds(_options.DebounceMs);
                DateTime cap = existing.First.AddMilliseconds(_options.MaxWriteWaitMs);
                existing.Due = due < cap ? due : cap;
                return;
            }
            // Paths already pending keep being debounced when the queue is full. Only new paths
            // are dropped.
            if (_pending.Count >= _options.MaxPending)
            {
                // Recorded rather than silent: a later sweep re-derives these files from disk.
                if (_pendingOverflowUtc != DateTime.MinValue)
                {
                    return;
                }
                _pendingOverflowUtc = now;
            }
            else
            {
                _pending[path] = new Pending { First = now, Due = now.AddMilliseconds(_options.DebounceMs), Reason = reason };
                return;
            }
        }
        Emit(ShieldEventKind.Monitoring, path, "", "Rechecking", "Too many pending files");
    }

    private void ScanLoop()
    {
        while (!_stopping.IsSet)
        {
            // The first entry that is due is taken.
            KeyValuePair<string, Pending>? ready = null;
            DateTime now = DateTime.UtcNow;
            lock (_gate)
            {
                // Dictionary order is not due order, so the first due entry found is taken, not
                // necessarily the oldest one. The search runs under the lock.
                foreach (KeyValuePair<string, Pending> entry in _pending)
                {
                    if (entry.Value.Due <= now)
                    {
                        ready = entry;
                        _pending.Remove(entry.Key);
                        break;
                    }
                }
            }

            if (ready is null)
            {
                // Waiting on the stop event lets Dispose wake this loop at once instead of after
                // 100 ms.
                _stopping.Wait(100);
                continue;
            }

            // The file is processed outside the lock, so watcher events keep being enqueued during
            // a scan.
            Process(ready.Value.Key, ready.Value.Value);
        }
    }

    private void Process(string path, Pending item)
    {
        try
        {
            if (Directory.Exists(path))
            {
                // A folder arrives as its own event; its files are queued from disk.
                QueueFolder(path, item.Reason);
                return;
            }
            ScanAndRemediate(path, item.Reason);
        }
        catch (ScannerUnavailableException error)
        {
            Retry(path, item, error.Message);
        }
        catch (FileNotFoundException)
        {
            // Created and removed before debounce: nothing left to scan.
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (UnauthorizedAccessException error)
        {
            NoteUnscanned(path, error.GetType().Name);
        }
        catch (IOException error)
        {
            // Exclusive write in progress, or a sharing violation from another process
            // holding the file. Retried, never concluded clean.
            Retry(path, item, error.GetType().Name);
        }
        catch (Exception error) when (
            error is ArgumentException or NotSupportedException or InvalidOperationException)
        {
            NoteUnscanned(path, error.GetType().Name);
        }
    }

    private void Retry(string path, Pending item, string why)
    {
        // Attempts lives on the Pending object across retries. With the defaults of 10 attempts
        // and 2000 ms, a file is given up after about 20 seconds.
        if (++item.Attempts >= _options.MaxAttempts)
        {
            NoteUnscanned(path, why);
            return;
        }
        item.Due = DateTime.UtcNow.AddMilliseconds(_options.RetryMs);
        lock (_gate)
        {
            // A fresh event may have queued the path again in the meantime. That newer entry is
            // kept and this retry is dropped.
            if (!_pending.ContainsKey(path))
            {
                _pending[path] = item;
            }
        }
    }

    private void QueueFolder(string folder, string reason)
    {
        foreach (string file in EnumerateFiles(folder))
        {
            Enqueue(file, reason);
        }
    }

    private void ScanAndRemediate(string path, string reason)
    {
        if (!_options.Policy.ShouldScan(path))
        {
            return;
        }

        var info = new FileInfo(path);
        // The file can be gone between the event and the scan, so existence is checked again here.
        if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            // What is not there, and what is a link, is not scanned.
            return;
        }
        // The limit is 256 MiB, or 268,435,456 bytes. Larger files are reported unscanned and
        // never cached as clean.
        if (info.Length > 256L * 1024 * 1024)
        {
            NoteUnscanned(path, "larger than the scan limit");
            return;
        }

        string? threat = ScanCached(path);
        if (threat is null)
        {
            return;
        }
        Interlocked.Increment(ref _detections);

        if (!_options.Policy.MayRemediate(path))
        {
            Emit(ShieldEventKind.Detection, path, threat, "Reported",
                "Windows file: not moved automatically");
            return;
        }

        Remediate(path, threat, reason);
    }

    /// <summary>
    /// Scan one file, reusing the last clean result while the file and the scanner
    /// version have not changed. A detection removes any cached clean result.
    /// </summary>
    private string? ScanCached(string path)
    {
        var info = new FileInfo(path);
        string version = _options.ScannerVersion();
        long length = info.Length;
        long ticks = info.LastWriteTimeUtc.Ticks;

        // All three values must match. Any difference, including a scanner update, forces a full
        // scan.
        if (_clean.TryGetValue(path, out (long Length, long Ticks, string Version) memo) &&
            memo.Length == length && memo.Ticks == ticks && memo.Version == version)
        {
            return null;
        }

        string? threat = _options.Scan(path);
        Interlocked.Increment(ref _scanned);
        if (threat is not null)
        {
            _clean.TryRemove(path, out _);
            return threat;
        }

        // Past 200,000 entries the whole cache is dropped. That costs rescans but never skips a
        // scan.
        if (_clean.Count > 200_000)
        {
            _clean.Clear();
        }
        _clean[path] = (length, ticks, version);
        return null;
    }

    private void Remediate(string path, string threat, string reason)
    {
        QuarantineOutcome outcome = _options.Quarantine(path, threat);
        // There are at most 5 further tries, each after half of RetryMs (1000 ms by default), so
        // about 5 extra seconds before the outcome is left as InUse.
        for (int attempt = 0; outcome == QuarantineOutcome.InUse && attempt < 5 && !_stopping.IsSet; attempt++)
        {
            // Locked means a process is holding it: end the processes running this
            // image, then try the quarantine again.
            _options.TerminateByImage(path);
            _stopping.Wait(_options.RetryMs / 2);
            outcome = _options.Quarantine(path, threat);
        }
        // The final outcome is reported whatever it is, including InUse or Refused.
        Emit(ShieldEventKind.Detection, path, threat, outcome.ToString(), reason);
    }

    private void QueueSweep(Sweep sweep)
    {
        try
        {
            // Add throws once Dispose has called CompleteAdding, so a sweep queued during stop is
            // dropped.
            _sweeps.Add(sweep);
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void SweepLoop()
    {
        try
        {
            foreach (Sweep sweep in _sweeps.GetConsumingEnumerable())
            {
                int gentle = 0;
                foreach (string path in EnumerateFiles(sweep.Root))
                {
                    if (_stopping.IsSet)
                    {
                        return;
                    }
                    try
                    {
                        // A time-limited sweep skips files that were neither written nor created
                        // since the cutoff. The creation time catches files copied in with an old
                        // write time.
                        if (sweep.ChangedSinceUtc is DateTime since
                            && File.GetLastWriteTimeUtc(path) < since
                            && File.GetCreationTimeUtc(path) < since)
                        {
                            continue;
                        }
                        ScanAndRemediate(path, sweep.Reason);
                    }
                    catch (FileNotFoundException)
                    {
                    }
                    catch (DirectoryNotFoundException)
                    {
                    }
                    catch (Exception error) when (
                        error is IOException or UnauthorizedAccessException or
                            ScannerUnavailableException or ArgumentException or
                            NotSupportedException or InvalidOperationException)
                    {
                        NoteUnscanned(path, sweep.Reason + ": " + error.GetType().Name);
                    }

                    // A swept root can hold many files; yield briefly every 50 files.
                    if (++gentle >= 50)
                    {
                        gentle = 0;
                        Thread.Sleep(1);
                    }
                }
                Emit(ShieldEventKind.Monitoring, sweep.Root, "", "SweepFinished", sweep.Reason);
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void DriveLoop()
    {
        while (!_stopping.Wait(_options.DrivePollMs))
        {
            // Removable media is found by polling the roots every few seconds.
            ReconcileDrives(true);

            DateTime since;
            lock (_gate)
            {
                // After an overflow, sweep only once the queue has drained below half.
                if (_pendingOverflowUtc == DateTime.MinValue || _pending.Count >= _options.MaxPending / 2)
                {
                    continue;
                }
                // Two minutes before the overflow, to cover events lost shortly before it was
                // noticed.
                since = _pendingOverflowUtc.AddMinutes(-2);
                _pendingOverflowUtc = DateTime.MinValue;
            }
            // Which root lost events is not known here, so every watched root is swept.
            foreach (string root in WatchedRoots)
            {
                QueueSweep(new Sweep { Root = root, ChangedSinceUtc = since, Reason = "lost events" });
            }
        }
    }

    private IEnumerable<string> EnumerateFiles(string root)
    {
        // Iterative walk without recursion, not following links.
        var folders = new Stack<string>();
        folders.Push(root);
        // An explicit stack keeps very deep trees from deepening the call stack. Stopping ends the
        // walk early.
        while (folders.Count > 0 && !_stopping.IsSet)
        {
            string folder = folders.Pop();
            string[] files;
            string[] children;
            try
            {
                files = Directory.GetFiles(folder);
                children = Directory.GetDirectories(folder);
            }
            catch (IOException)
            {
                // A folder that cannot be read is skipped along with its subtree, without any
                // report.
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            foreach (string file in files)
            {
                if (_options.Policy.ShouldScan(file))
                {
                    yield return file;
                }
            }
            foreach (string child in children)
            {
                try
                {
                    // Junctions and symbolic links are not descended, which avoids loops and keeps
                    // the walk inside the root.
                    if (_options.Policy.ShouldScan(child) &&
                        (File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0)
                    {
                        folders.Push(child);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    private void NoteUnscanned(string path, string why)
    {
        Interlocked.Increment(ref _unscanned);
        Emit(ShieldEventKind.Unscanned, path, "", "NotScanned", why);
    }

    private void Emit(ShieldEventKind kind, string path, string threat, string action, string detail)
    {
        try
        {
            // Only IO and access errors from the reporter are swallowed here.
            _options.Report(new ShieldEvent(DateTime.UtcNow, kind, path, threat, action, detail));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Reporting must never cost a detection.
        }
    }

    public void Dispose()
    {
        // Stopping is signalled first, so callbacks and loops stop queueing work before the
        // watchers are dropped.
        _stopping.Set();
        _sweeps.CompleteAdding();
        foreach (string root in WatchedRoots)
        {
            DropWatcher(root);
        }
        foreach (Thread thread in _threads)
        {
            // Each join waits at most 3 seconds. The threads are background threads, so they never
            // keep the process alive.
            thread.Join(3000);
        }
    }

    private sealed class Pending
    {
        public DateTime First;
        public DateTime Due;
        public int Attempts;
        public string Reason = "";
    }

    private sealed class Sweep
    {
        public string Root = "";
        public DateTime? ChangedSinceUtc;
        public string Reason = "";
    }
}
