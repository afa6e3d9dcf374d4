/*
 * Groups incoming log entries by API key, with one collection per key created on first use, and
 * turns them into bundles. Enqueue stamps each entry with the provider's clock; a full collection
 * is reported as 429. TakeBundles drains every key's collection until it yields an empty bundle,
 * so one call can return several bundles per key. bundleSize is the byte limit of a bundle and
 * bundleLogCount its entry limit.
 */
using System.Collections.Concurrent;
using System.Net;
using Evvovik.LoggingForwarderService.DTO;

namespace Evvovik.LoggingForwarderService.Collections;

public interface ILogQueueFactory
{
    ILogQueue Create(int bundleSize, int bundleLogCount, int maxLogsPerApiKey);
}

public interface ILogQueue
{
    FilterResult Enqueue(string apiKey, LogEntry entry);
    List<(string ApiKey, List<LogEntry> Entries)> TakeBundles(DateTime waitedSinceUtc);
}

public class LogQueueFactory : ILogQueueFactory
{
    private readonly IConcurrentLogCollectionFactory _collectionFactory;
    private readonly IDateTimeProvider _dateTimeProvider;

    public LogQueueFactory(IConcurrentLogCollectionFactory collectionFactory, IDateTimeProvider dateTimeProvider)
    {
        _collectionFactory = collectionFactory;
        _dateTimeProvider = dateTimeProvider;
    }

    public ILogQueue Create(int bundleSize, int bundleLogCount, int maxLogsPerApiKey) =>
        new LogQueue(_collectionFactory, _dateTimeProvider, bundleSize, bundleLogCount, maxLogsPerApiKey);
}

public class LogQueue : ILogQueue
{
    private readonly ConcurrentDictionary<string, IConcurrentLogCollection> _collections = new ConcurrentDictionary<string, IConcurrentLogCollection>();
    private readonly IConcurrentLogCollectionFactory _collectionFactory;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly int _bundleSize;
    private readonly int _bundleLogCount;
    private readonly int _maxLogsPerApiKey;

    public LogQueue(IConcurrentLogCollectionFactory collectionFactory, IDateTimeProvider dateTimeProvider, int bundleSize, int bundleLogCount, int maxLogsPerApiKey)
    {
        _collectionFactory = collectionFactory;
        _dateTimeProvider = dateTimeProvider;
        _bundleSize = bundleSize;
        _bundleLogCount = bundleLogCount;
        _maxLogsPerApiKey = maxLogsPerApiKey;
    }

    public FilterResult Enqueue(string apiKey, LogEntry entry)
    {
        // Under contention GetOrAdd may call the factory more than once, but only one collection
        // is kept for the key.
        var collection = _collections.GetOrAdd(apiKey, key => _collectionFactory.Create());
        // The cap counts entries still waiting in this key's collection, so it resets as bundles
        // are taken.
        return collection.TryAdd(entry, _dateTimeProvider.UtcNow, _maxLogsPerApiKey)
            ? new FilterResult(HttpStatusCode.OK, "Log queued.")
            : new FilterResult(HttpStatusCode.TooManyRequests, $"More than {_maxLogsPerApiKey} logs are waiting for this API key.");
    }

    public List<(string ApiKey, List<LogEntry> Entries)> TakeBundles(DateTime waitedSinceUtc)
    {
        var bundles = new List<(string, List<LogEntry>)>();
        // Enumerating a ConcurrentDictionary while other threads add keys does not throw. A key
        // added during the loop may be skipped until the next call. Collections are never removed
        // here.
        foreach (var collection in _collections)
        {
            List<LogEntry> bundle;
            // Each bundle taken is followed by a new test of the remainder. Example: a count limit
            // of 100 and 250 entries older than the cutoff give bundles of 100, 100 and 50. The
            // same 250 entries younger than the cutoff give 100 and 100, leaving 50 waiting.
            while ((bundle = collection.Value.TakeBundle(_bundleLogCount, _bundleSize, waitedSinceUtc)).Count > 0)
            {
                bundles.Add((collection.Key, bundle));
            }
        }

        return bundles;
    }
}
