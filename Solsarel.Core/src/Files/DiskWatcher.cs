/*
 * Watches a programs directory recursively and a list of mount points, and raises Changed once
 * notices have stopped for half a second. Each notice re-arms a one-shot timer, so a burst of
 * notices gives a single Changed, raised on a timer thread. A mount point that does not exist yet
 * is covered by watching its parent for directory names only. When a listed mount point appears or
 * goes there, Start is queued to rebuild every watcher, and watcher errors rebuild the same way.
 * Start and Dispose share a lock over the watcher list.
 */
using Microsoft.Extensions.Logging;

namespace Solsarel.Core.Files;

public sealed class DiskWatcher : IDisposable
{
    /// <summary>
    /// Debounce interval: each notice pushes the timer's single firing this far ahead.
    /// </summary>
    private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(500);
    private readonly string _programs;
    private readonly IReadOnlyList<string> _mounts;
    private readonly ILogger<DiskWatcher> _logger;
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly Timer _quiet;
    private readonly Lock _lock = new();       // guards _watchers and start/stop
    private bool _disposed;                    // guarded by _lock
    public event EventHandler? Changed;

    public DiskWatcher(string programs, IEnumerable<string> mounts, ILogger<DiskWatcher> logger)
    {
        _programs = programs;
        _mounts = mounts.ToList();
        _logger = logger;
        // A timer built with only a callback has no due time, so it stays idle until a notice arms
        // it with Change.
        _quiet = new Timer(_ => Changed?.Invoke(this, EventArgs.Empty));
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // Start rebuilds from scratch, so the repeated Start calls queued from events replace
            // the old watchers instead of adding to them.
            Stop();
            if (Directory.Exists(_programs))
                Watch(_programs, true,
                    NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite);
            // A disk is its mount point. A removable volume's mount point only
            // appears when it is mounted, so while it is absent the single
            // mounts directory is watched instead.
            foreach (var mount in _mounts)
            {
                // Example: if mount /media/x is absent, /media is watched instead. If that parent
                // is missing too, or GetDirectoryName returns null for a root, nothing is watched
                // for this mount.
                var parent = Directory.Exists(mount) ? mount : Path.GetDirectoryName(mount);
                if (parent is not null && Directory.Exists(parent))
                    Watch(parent, false, NotifyFilters.DirectoryName);
            }
        }
    }

    /// <summary>
    /// Only called from Start under _lock, since it appends to _watchers. A path that cannot be
    /// watched is logged and skipped, so the remaining paths are still watched.
    /// </summary>
    private void Watch(string path, bool throughout, NotifyFilters what)
    {
        try
        {
            var watcher = new FileSystemWatcher(path)
            {
                IncludeSubdirectories = throughout,
                NotifyFilter = what
            };
            watcher.Created += OnChanged;
            watcher.Deleted += OnChanged;
            watcher.Renamed += OnChanged;
            watcher.Changed += OnChanged;
            watcher.Error += OnError;
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }
        catch (Exception exception)
            when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Not watching {Path}", path);
        }
    }

    /// <summary>
    /// Only a non-recursive watcher on a parent directory, not on a mount point itself, reacts to a
    /// listed mount point being created, deleted or renamed. Start is queued on the thread pool
    /// because the rebuild disposes the very watcher raising this event.
    /// </summary>
    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        // A change to the mounts directory is a disk arriving or leaving: the
        // moment to watch the mount point it creates.
        if (sender is FileSystemWatcher { IncludeSubdirectories: false } watcher
            && _mounts.Contains(e.FullPath) && !_mounts.Contains(watcher.Path))
            ThreadPool.QueueUserWorkItem(_ => Start());
        // Every notice re-arms the timer, including one that queued a rebuild: it fires once,
        // Quiet from now, with no period.
        _quiet.Change(Quiet, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Notices may have been lost, so all watchers are rebuilt and Changed is still raised, letting
    /// listeners look again.
    /// </summary>
    private void OnError(object sender, ErrorEventArgs e)
    {
        _logger.LogWarning(e.GetException(), "Disk notices lost; looking again");
        ThreadPool.QueueUserWorkItem(_ => Start());
        _quiet.Change(Quiet, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Caller must hold _lock.
    /// </summary>
    private void Stop()
    {
        foreach (var watcher in _watchers) watcher.Dispose();
        _watchers.Clear();
    }

    public void Dispose()
    {
        // Setting _disposed under the lock makes any Start still queued from an event return
        // without recreating watchers. The timer is disposed afterwards, outside the lock.
        lock (_lock) { _disposed = true; Stop(); }
        _quiet.Dispose();
    }
}
