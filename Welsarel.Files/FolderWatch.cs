/*
 * Keeps a debounced set of files that appear in one folder. Watcher events add, refresh or drop
 * paths in a lock-guarded map from path to the time of its last event. TakeQuiet then hands out
 * and removes the paths that have been still for at least Quiet and still exist. Changes only
 * refresh paths that are already pending, so edits to files that were never created or renamed
 * into the folder never enter the set.
 */
using System.IO;

namespace Welsarel.Files;

public sealed class FolderWatch : IDisposable
{
    readonly FileSystemWatcher _watcher;
    readonly TimeProvider _time;
    /// <summary>
    /// Keys compare case-insensitively, so events naming one file with different casing share an
    /// entry.
    /// </summary>
    readonly Dictionary<string, DateTimeOffset> _pending = new(StringComparer.OrdinalIgnoreCase);
    readonly Lock _lock = new();

    public FolderWatch(string folder, TimeSpan quiet, TimeProvider? time = null)
    {
        Folder = folder;
        Quiet = quiet;
        _time = time ?? TimeProvider.System;
        _watcher = new FileSystemWatcher(folder)
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            InternalBufferSize = 1 << 16,
        };
        _watcher.Created += (_, e) => Add(e.FullPath);
        // A rename counts as leaving under the old name and arriving under the new one, so
        // renaming a .part download to its final name makes that file pending.
        _watcher.Renamed += (_, e) => { Forget(e.OldFullPath); Add(e.FullPath); };
        _watcher.Changed += (_, e) => Bump(e.FullPath);
        _watcher.Deleted += (_, e) => Forget(e.FullPath);
        _watcher.EnableRaisingEvents = true;
    }

    public string Folder { get; }
    public TimeSpan Quiet { get; set; }
    public int Pending { get { using (_lock.EnterScope()) return _pending.Count; } }

    public void Add(string path)
    {
        if (FolderScanner.IsTemporary(Path.GetFileName(path))) return;
        using (_lock.EnterScope()) _pending[path] = _time.GetUtcNow();
    }

    void Bump(string path)
    {
        using (_lock.EnterScope())
            if (_pending.ContainsKey(path))
                _pending[path] = _time.GetUtcNow();
    }

    void Forget(string path) { using (_lock.EnterScope()) _pending.Remove(path); }

    /// <summary>Paths that have been still for at least Quiet. Taken, not peeked.</summary>
    public IReadOnlyList<string> TakeQuiet()
    {
        DateTimeOffset now = _time.GetUtcNow();
        List<string> take;
        using (_lock.EnterScope())
        {
            // The test is inclusive: with a Quiet of 2 seconds, a path whose last event was
            // exactly 2 seconds ago is taken.
            take = _pending.Where(p => now - p.Value >= Quiet).Select(p => p.Key).ToList();
            foreach (string p in take) _pending.Remove(p);
        }
        // Only the files that are still there, in name order.
        // Paths that vanished since their last event are dropped here and do not come back.
        return new ReadOnly<string>(take.Where(File.Exists).Order(StringComparer.OrdinalIgnoreCase).ToList());
    }

    public void Dispose() => _watcher.Dispose();
}
