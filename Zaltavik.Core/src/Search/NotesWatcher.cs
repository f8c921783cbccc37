using Zaltavik.Core.Logging;
using Zaltavik.Core.Storage;

namespace Zaltavik.Core.Search;

/// <summary>
/// Keeps <see cref="NoteIndex"/> in step with the Notes folder while the app is
/// running (plan.md §3.6 and §5.6). Events are debounced so a save to disk,
/// which often arrives as several file events, reloads the index once rather
/// than once per event.
///
/// The watcher is scoped to Notes: the Vault and Clipboard folders are intended
/// to be git repositories and are left to the existing git tooling.
/// </summary>
public sealed class NotesWatcher : IDisposable
{
    /// <summary>
    /// Short enough that a burst of events from one save lands inside a single window, so the index
    /// reloads once for that save.
    /// </summary>
    private static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(300);

    private readonly RootFolderPaths _paths;
    private readonly NoteIndex _index;
    private readonly IAppLogger _logger;
    private readonly TimeSpan _debounce;
    private readonly bool _projects;
    private readonly object _lock = new();
    /// <summary>
    /// Case-insensitive, so the same note reported with different casing is refreshed only once per
    /// batch.
    /// </summary>
    private readonly HashSet<string> _pendingNotes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets only one batch run at a time; a timer callback that fires while the previous batch is
    /// still awaiting the index waits here instead of refreshing the index in parallel.
    /// </summary>
    private readonly SemaphoreSlim _processing = new(1, 1);

    private FileSystemWatcher? _watcher;
    private Timer? _timer;
    private bool _pendingFullReload;
    private bool _disposed;

    public NotesWatcher(
        RootFolderPaths paths,
        NoteIndex index,
        TimeSpan? debounce = null,
        IAppLogger? logger = null,
        bool projects = false)
    {
        _paths = paths;
        _index = index;
        _logger = logger ?? NullAppLogger.Instance;
        _debounce = debounce ?? DefaultDebounce;
        _projects = projects;
    }

    private string WatchedFolder => _projects ? _paths.Projects : _paths.Notes;

    public void Start()
    {
        // Calling Start twice does nothing, and a missing folder is never watched, so there is no
        // watcher and no timer until Start is called again.
        if (_watcher is not null || !Directory.Exists(WatchedFolder))
        {
            return;
        }

        // The timer is created disarmed; only Schedule arms it. The returned task is discarded, so
        // ProcessPendingAsync has to catch and log its own failures.
        _timer = new Timer(_ => _ = ProcessPendingAsync(), null, Timeout.Infinite, Timeout.Infinite);
        _watcher = new FileSystemWatcher(WatchedFolder)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            InternalBufferSize = 64 * 1024,
        };
        _watcher.Created += (_, e) => OnPathChanged(e.FullPath);
        _watcher.Changed += (_, e) => OnPathChanged(e.FullPath);
        _watcher.Deleted += (_, e) => OnPathChanged(e.FullPath);
        // A rename is handled as a removal at the old path plus an addition at the new one, so
        // both index entries get refreshed.
        _watcher.Renamed += (_, e) =>
        {
            OnPathChanged(e.OldFullPath);
            OnPathChanged(e.FullPath);
        };
        // A missed event (the buffer can overflow under a burst of changes) is
        // recovered with a full reload rather than leaving the index stale.
        _watcher.Error += (_, _) => Schedule(fullReload: true, relativeNotePath: null);
        _watcher.EnableRaisingEvents = true;
    }

    private void OnPathChanged(string fullPath)
    {
        // Paths are normalized to forward slashes before they reach the index, so they match
        // whatever form the index stores.
        var relative = Path.GetRelativePath(WatchedFolder, fullPath).Replace('\\', '/');
        if (HiddenPaths.IsHidden(relative) || relative.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (relative.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
        {
            Schedule(fullReload: false, relativeNotePath: relative);
        }
        else
        {
            // A folder appeared, moved or disappeared; the note paths inside it
            // are not reported individually.
            Schedule(fullReload: true, relativeNotePath: null);
        }
    }

    private void Schedule(bool fullReload, string? relativeNotePath)
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            if (fullReload)
            {
                _pendingFullReload = true;
            }

            if (relativeNotePath is not null)
            {
                _pendingNotes.Add(relativeNotePath);
            }

            // Each event pushes the deadline one debounce further out; the batch only runs once
            // the folder has been quiet for that long.
            _timer?.Change(_debounce, Timeout.InfiniteTimeSpan);
        }
    }

    private async Task ProcessPendingAsync()
    {
        await _processing.WaitAsync();
        try
        {
            bool fullReload;
            string[] notes;
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                // The pending set is copied and cleared under the lock, so events that arrive
                // while this batch runs are kept for the next batch rather than lost.
                fullReload = _pendingFullReload;
                notes = _pendingNotes.ToArray();
                _pendingFullReload = false;
                _pendingNotes.Clear();
            }

            if (fullReload)
            {
                // A full reload already covers every note in the pending list, so they are not
                // refreshed one by one.
                await _index.ReloadAsync();
                return;
            }

            foreach (var note in notes)
            {
                await (_projects ? _index.RefreshProjectAsync(note) : _index.RefreshAsync(note));
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Refreshing the notes index after a file change failed.", ex);
        }
        finally
        {
            _processing.Release();
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Flag first, under the lock: a callback that is already running then sees the flag
            // and stops instead of touching a disposed index.
            _disposed = true;
        }

        _watcher?.Dispose();
        _timer?.Dispose();
        _watcher = null;
        _timer = null;
    }
}
