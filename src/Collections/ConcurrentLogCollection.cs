/*
 * Holds one key's log entries in a FIFO with a running payload total, guarded by locking the
 * queue. TryAdd refuses entries beyond a count cap. TakeBundle returns nothing until the queue
 * reaches the count limit or the size limit, or its oldest entry was enqueued at or before a
 * cutoff. It then dequeues in order up to the count and size limits. The factory lets LogQueue
 * create one collection per key.
 */
namespace Evvovik.LoggingForwarderService.Collections;

public interface IConcurrentLogCollectionFactory
{
    IConcurrentLogCollection Create();
}

public interface IConcurrentLogCollection
{
    bool TryAdd(LogEntry entry, DateTime enqueuedUtc, int maxCount);
    List<LogEntry> TakeBundle(int maxCount, long maxSize, DateTime waitedSinceUtc);
}

public class ConcurrentLogCollectionFactory : IConcurrentLogCollectionFactory
{
    public IConcurrentLogCollection Create() => new ConcurrentLogCollection();
}

public class ConcurrentLogCollection : IConcurrentLogCollection
{
    private readonly Queue<(LogEntry Entry, DateTime EnqueuedUtc)> _entries = new Queue<(LogEntry, DateTime)>();
    private long _size;

    public bool TryAdd(LogEntry entry, DateTime enqueuedUtc, int maxCount)
    {
        lock (_entries)
        {
            // The cap limits entries waiting, not a rate. Taking a bundle frees room again.
            if (_entries.Count >= maxCount)
            {
                return false;
            }

            _entries.Enqueue((entry, enqueuedUtc));
            _size += entry.Payload.Length;
            return true;
        }
    }

    public List<LogEntry> TakeBundle(int maxCount, long maxSize, DateTime waitedSinceUtc)
    {
        var bundle = new List<LogEntry>();
        lock (_entries)
        {
            // Example: limits of 100 entries and 1,000,000 bytes, with 3 small entries whose
            // oldest was enqueued at 12:00:05. A cutoff of 12:00:00 returns an empty list; a
            // cutoff of 12:00:10 releases them.
            if (_entries.Count == 0 || (_entries.Count < maxCount && _size < maxSize && _entries.Peek().EnqueuedUtc > waitedSinceUtc))
            {
                return bundle;
            }

            long bundleSize = 0;
            while (_entries.Count > 0 && bundle.Count < maxCount
                   && (bundle.Count == 0 || bundleSize + _entries.Peek().Entry.Payload.Length <= maxSize))
            {
                var entry = _entries.Dequeue().Entry;
                bundleSize += entry.Payload.Length;
                _size -= entry.Payload.Length;
                bundle.Add(entry);
            }
        }

        return bundle;
    }
}
