/*
 * Keeps a live set of file paths matching a pattern anywhere under a directory. A
 * FileSystemWatcher adds created files, drops deleted ones and swaps renamed ones; on a watcher
 * error it logs and rescans. A background scan at construction picks up files already present. The
 * dictionary serves as a concurrent set, so Files can be read while events change it. The factory
 * supplies the shared logger, file system, threading helper and pattern.
 */
using System.Collections.Concurrent;
using System.IO.Enumeration;
using Evvovik.IO;
using Evvovik.Threading;

namespace Evvovik.LoggingForwarderService.IO;

public interface IWatchingLogDirectoryFactory
{
    IWatchingLogDirectory Create(string directory);
}

public interface IWatchingLogDirectory : IDisposable
{
    IEnumerable<string> Files { get; }
}

public class WatchingLogDirectoryFactory : IWatchingLogDirectoryFactory
{
    private readonly ILogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IThreadingUtility _threadingUtility;
    private readonly string _pattern;

    public WatchingLogDirectoryFactory(ILogger logger, IFileSystem fileSystem, IThreadingUtility threadingUtility, string pattern)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _threadingUtility = threadingUtility;
        _pattern = pattern;
    }

    public IWatchingLogDirectory Create(string directory) => new WatchingLogDirectory(_logger, _fileSystem, _threadingUtility, directory, _pattern);
}

public class WatchingLogDirectory : IWatchingLogDirectory
{
    private readonly IFileSystem _fileSystem;
    private readonly string _pattern;
    private readonly FileSystemWatcher _watcher;
    private readonly ConcurrentDictionary<string, bool> _files = new ConcurrentDictionary<string, bool>();

    public WatchingLogDirectory(ILogger logger, IFileSystem fileSystem, IThreadingUtility threadingUtility, string directory, string pattern)
    {
        _fileSystem = fileSystem;
        _pattern = pattern;
        // Subdirectories are watched because package files sit in per-key folders below the root.
        _watcher = new FileSystemWatcher(directory) { IncludeSubdirectories = true };
        _watcher.Created += (sender, e) => Add(e.FullPath);
        _watcher.Deleted += (sender, e) => _files.TryRemove(e.FullPath, out _);
        _watcher.Renamed += (sender, e) =>
        {
            _files.TryRemove(e.OldFullPath, out _);
            Add(e.FullPath);
        };
        _watcher.Error += (sender, e) =>
        {
            logger.LogError(0, e.GetException(), "Watching {Directory} failed; rescanning.", directory);
            // A rescan adds every matching file now on disk. It removes nothing from the set.
            Add(directory);
        };
        // Events are enabled before the initial scan, so a file created in between is caught by
        // one or both. Duplicate paths collapse into one key.
        _watcher.EnableRaisingEvents = true;
        // The scan runs off the constructor's thread, so Files may be incomplete just after
        // construction.
        threadingUtility.StartNew(() => Add(directory));
    }

    public IEnumerable<string> Files => _files.Keys;

    // A new folder is scanned, since files may be created in it before it is watched.
    private void Add(string path)
    {
        // A directory path, whether a new folder or the root on a rescan, is enumerated. Any other
        // path is matched by file name only; MatchesSimpleExpression supports '*' and '?', so
        // "*.json" matches "a.json".
        if (Directory.Exists(path))
        {
            foreach (var file in _fileSystem.EnumerateFiles(path, _pattern))
            {
                _files[file] = true;
            }
        }
        else if (FileSystemName.MatchesSimpleExpression(_pattern, Path.GetFileName(path)))
        {
            _files[path] = true;
        }
    }

    /// <summary>
    /// Disposing stops further events. The set keeps its current paths.
    /// </summary>
    public void Dispose() => _watcher.Dispose();
}
