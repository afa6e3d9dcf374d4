/*
 * Hands stored packages to the configured sender under a send policy. Send runs under a lock. A
 * missing file counts as already sent. A policy refusal or a sender exception returns false and
 * leaves the file for a later attempt, while success deletes it. SendPending retries every file
 * the storage currently lists. Store only forwards to package storage.
 */
using Evvovik.LoggingForwarderService.IO;
using Evvovik.LoggingForwarderService.Policy;

namespace Evvovik.LoggingForwarderService;

public interface ILogSender
{
    LogPackage Store(string apiKey, string packageFile);
    bool Send(LogPackage package);
    void SendPending();
}

public class LogSender : ILogSender
{
    private readonly ILogger _logger;
    private readonly ILogPackageSender _packageSender;
    private readonly IPackageStorage _packageStorage;
    private readonly ILogSenderPolicy _senderPolicy;
    private readonly object _lock = new object();

    public LogSender(ILogger logger, ILogPackageSender packageSender, IPackageStorage packageStorage, ILogSenderPolicy senderPolicy)
    {
        _logger = logger;
        _packageSender = packageSender;
        _packageStorage = packageStorage;
        _senderPolicy = senderPolicy;
    }

    public LogPackage Store(string apiKey, string packageFile) => _packageStorage.Store(apiKey, packageFile);

    public bool Send(LogPackage package)
    {
        lock (_lock)
        {
            if (!File.Exists(package.FilePath))
            {
                // The lock serialises senders, so a package just sent and deleted by another call,
                // such as LogAndSend racing SendPending, is seen as gone and reported as sent.
                return true;
            }

            if (!_senderPolicy.CanSend())
            {
                return false;
            }

            try
            {
                _packageSender.Send(package);
            }
            catch (Exception e)
            {
                _logger.LogWarning(0, e, "Sending package {PackageId} failed.", package.PackageId);
                // Failure and success are both reported to the policy, whose CanSend answer
                // governs later attempts.
                _senderPolicy.OnFailure();
                return false;
            }

            _senderPolicy.OnSuccess();
            _packageStorage.Delete(package);
            return true;
        }
    }

    public void SendPending()
    {
        // Send's return value is ignored here; each listed package gets one attempt per call.
        foreach (var package in _packageStorage.GetPackages())
        {
            Send(package);
        }
    }
}
