/*
 * Accepts logs per API key and forwards them as encrypted packages, gated by a log policy that can
 * be swapped at run time. Log only queues the entry. After Start, a periodic task runs every
 * second: it takes bundles that hit a size or count limit or whose oldest entry waited past the
 * bundling interval. It encrypts and stores each bundle, tries to send it, then retries every
 * pending package. LogAndSend bypasses the queue: it encrypts and stores a single entry and tries
 * one send at once. At shutdown the registered callback stops the timer and flushes the whole
 * queue regardless of age.
 */
using System.Net;
using System.Security.Cryptography;
using Evvovik.LoggingForwarderService.Collections;
using Evvovik.LoggingForwarderService.DTO;
using Evvovik.LoggingForwarderService.IO;
using Evvovik.LoggingForwarderService.Policy;
using Evvovik.Threading;

namespace Evvovik.LoggingForwarderService;

public interface ILoggingForwarderManager
{
    string LogPolicy { get; }
    FilterResult Log(string apiKey, LogEntry logEntry);
    LogAndSendResult LogAndSend(string apiKey, LogEntry logEntry);
    bool TrySendImmediatelly(string apiKey, LogEntry logEntry, CancellationToken cancellationToken);
    void ChangePolicy(ILogPolicy logPolicy);
}

public class LoggingForwarderManager : ILoggingForwarderManager
{
    private readonly ILogger _logger;
    private readonly ILogQueue _logQueue;
    private readonly ILogSender _logSender;
    private readonly ILogsEncryption _logsEncryption;
    private readonly IPeriodicTaskFactory _periodicTaskFactory;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly TimeSpan _bundlingMaxWaitInterval;
    private readonly RSA _publicKey;
    private readonly ILfsLifecycle _lifecycle;
    private readonly IThreadingUtility _threadingUtility;
    /// <summary>
    /// volatile so a policy set by ChangePolicy is seen by request threads and the periodic task
    /// without a lock.
    /// </summary>
    private volatile ILogPolicy _logPolicy;

    public LoggingForwarderManager(ILogger logger, ILogQueue logQueue, ILogSender logSender, ILogsEncryption logsEncryption,
        IPeriodicTaskFactory periodicTaskFactory, IDateTimeProvider dateTimeProvider, TimeSpan bundlingMaxWaitInterval,
        RSA publicKey, ILogPolicy logPolicy, ILfsLifecycle lifecycle, IThreadingUtility threadingUtility)
    {
        _logger = logger;
        _logQueue = logQueue;
        _logSender = logSender;
        _logsEncryption = logsEncryption;
        _periodicTaskFactory = periodicTaskFactory;
        _dateTimeProvider = dateTimeProvider;
        _bundlingMaxWaitInterval = bundlingMaxWaitInterval;
        _publicKey = publicKey;
        _logPolicy = logPolicy;
        _lifecycle = lifecycle;
        _threadingUtility = threadingUtility;
    }

    public string LogPolicy => _logPolicy.Name;

    public void ChangePolicy(ILogPolicy logPolicy) => _logPolicy = logPolicy;

    public void Start()
    {
        // Example cutoff: with a 30-second interval at 12:00:40 the cutoff is 12:00:10. Any key
        // whose oldest entry was enqueued at or before then is bundled.
        var periodicTask = _periodicTaskFactory.Create(() => SendBundles(_dateTimeProvider.UtcNow - _bundlingMaxWaitInterval), TimeSpan.FromSeconds(1));
        periodicTask.Start();
        _lifecycle.Register(() => _threadingUtility.StartNew(() =>
        {
            periodicTask.Dispose();
            // DateTime.MaxValue passes the age test for every non-empty collection, so the whole
            // queue is drained into bundles before shutdown finishes.
            SendBundles(DateTime.MaxValue);
        }));
    }

    /// <summary>
    /// When the policy refuses logs, the caller gets 403 and the entry is not queued.
    /// </summary>
    public FilterResult Log(string apiKey, LogEntry logEntry) =>
        _logPolicy.AcceptsLogs ? _logQueue.Enqueue(apiKey, logEntry) : Rejected();

    public LogAndSendResult LogAndSend(string apiKey, LogEntry logEntry) => LogAndSend(apiKey, logEntry, out _);

    public bool TrySendImmediatelly(string apiKey, LogEntry logEntry, CancellationToken cancellationToken)
    {
        try
        {
            // Returns true only when the log was stored and the send call reported delivery. An
            // exception from encryption or storage is logged and turns into false.
            return LogAndSend(apiKey, logEntry, out var sent).Success && sent;
        }
        catch (Exception e)
        {
            _logger.LogError(0, e, "Sending a log immediately failed.");
            return false;
        }
    }

    private LogAndSendResult LogAndSend(string apiKey, LogEntry logEntry, out bool sent)
    {
        // sent stays false on every early return.
        sent = false;
        if (!_logPolicy.AcceptsLogs)
        {
            return new LogAndSendResult(false, Rejected(), Guid.Empty);
        }

        // Store disposes the entry whatever happens, so the caller must not reuse it.
        var package = Store(apiKey, new[] { logEntry });
        if (package == null)
        {
            // 507 tells the caller the per-key quota in package storage refused the file.
            return new LogAndSendResult(false, new FilterResult(HttpStatusCode.InsufficientStorage, "The storage of this API key is full."), Guid.Empty);
        }

        // Success stays true even if this send fails. The package remains on disk and a later
        // SendPending retries it.
        sent = _logSender.Send(package);
        return new LogAndSendResult(true, new FilterResult(HttpStatusCode.OK, "Log stored."), package.PackageId);
    }

    private FilterResult Rejected() => new FilterResult(HttpStatusCode.Forbidden, $"The log policy {_logPolicy.Name} accepts no logs.");

    private LogPackage Store(string apiKey, IReadOnlyList<LogEntry> entries)
    {
        try
        {
            // Encrypt reads the payloads before the finally block disposes them. The temp file it
            // returns is either moved into storage or deleted there.
            return _logSender.Store(apiKey, _logsEncryption.Encrypt(apiKey, entries, _publicKey));
        }
        finally
        {
            // Disposal runs whether encryption and storage succeed or throw.
            foreach (var entry in entries)
            {
                entry.Dispose();
            }
        }
    }

    private void SendBundles(DateTime waitedSinceUtc)
    {
        // Each bundle has its own try, so one failing bundle does not stop the others. Its entries
        // are already dequeued and disposed, so they are not retried.
        foreach (var (apiKey, entries) in _logQueue.TakeBundles(waitedSinceUtc))
        {
            try
            {
                var package = Store(apiKey, entries);
                if (package == null)
                {
                    _logger.LogWarning("The storage of an API key is full; {Count} logs were dropped.", entries.Count);
                }
                else
                {
                    // The result is ignored. An unsent package stays on disk for SendPending.
                    _logSender.Send(package);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(0, e, "Packaging {Count} logs failed.", entries.Count);
            }
        }

        try
        {
            // Runs on every tick, even when no bundle was taken, so packages left unsent earlier
            // are retried.
            _logSender.SendPending();
        }
        catch (Exception e)
        {
            _logger.LogError(0, e, "Sending pending packages failed.");
        }
    }
}
