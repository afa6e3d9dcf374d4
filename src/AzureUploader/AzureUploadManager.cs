/*
 * Uploads a package to blob storage and then announces it on a queue, recording progress rows in
 * the repository throughout. StartUpload gates the whole upload. Each progress report stores the
 * bytes sent and checks whether another caller aborted the row; if so, it cancels the transfer. A
 * finished upload marks the row Completed. An abort is logged and swallowed. Any other failure
 * marks the row Failed with the last reported byte count and rethrows. OnAppStart marks rows left
 * Uploading by an earlier run as Failed.
 */
using Evvovik.LoggingForwarderService.DTO;
using Evvovik.LoggingForwarderService.IO;

namespace Evvovik.LoggingForwarderService.AzureUploader;

public interface IUploadManager
{
    void Upload(LogPackage package);
    void OnAppStart();
}

public class AzureUploadManager : IUploadManager
{
    private readonly ILogger _logger;
    private readonly ILoggingForwarderServiceRepository _repository;
    private readonly SharedAccessSignatureManager _signatureManager;
    private readonly AzureBlobUploader _blobUploader;
    private readonly AzureQueueUploader _queueUploader;

    public AzureUploadManager(ILogger logger, ILoggingForwarderServiceRepository repository, SharedAccessSignatureManager signatureManager,
        AzureBlobUploader blobUploader, AzureQueueUploader queueUploader)
    {
        _logger = logger;
        _repository = repository;
        _signatureManager = signatureManager;
        _blobUploader = blobUploader;
        _queueUploader = queueUploader;
    }

    public void OnAppStart() => _repository.FailInterruptedUploads();

    public void Upload(LogPackage package)
    {
        var id = package.PackageId;
        var bytesTotal = new FileInfo(package.FilePath).Length;
        long bytesUploaded = 0;
        // StartUpload returns false only when a row for this id already exists and is Aborted. The
        // package is then dropped without touching storage.
        if (!_repository.StartUpload(id, bytesTotal))
        {
            _logger.LogInformation("Upload of package {PackageId} was aborted; the package is dropped.", id);
            return;
        }

        using (var abort = new CancellationTokenSource())
        {
            try
            {
                var (container, queue) = _signatureManager.GetSignatures();
                _blobUploader.Upload(container, package, new SynchronousProgress(bytes =>
                {
                    bytesUploaded = bytes;
                    _repository.UpdateUpload(id, UploadState.Uploading, bytes);
                    // The check runs after every progress report. An abort set elsewhere therefore
                    // stops the transfer at the next report, not at the end.
                    if (_repository.IsUploadAborted(id))
                    {
                        abort.Cancel();
                    }
                }), abort.Token);
                // The queue message is posted only after the blob upload returned without
                // throwing. A message is never sent for a blob whose upload failed.
                _queueUploader.Send(queue, package);
                _repository.UpdateUpload(id, UploadState.Completed, bytesTotal);
            }
            catch (OperationCanceledException) when (abort.IsCancellationRequested)
            {
                // The filter catches only cancellations caused by this method's own abort token;
                // other cancellations fall to the handler below. The row stays Aborted, because
                // UpdateUpload ignores Aborted rows.
                _logger.LogInformation("Upload of package {PackageId} was aborted; the package is dropped.", id);
            }
            catch (Exception)
            {
                // bytesUploaded holds the value from the last progress report, or 0 if none
                // arrived before the failure.
                _repository.UpdateUpload(id, UploadState.Failed, bytesUploaded);
                throw;
            }
        }
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this invokes the callback directly on the reporting thread. The
    /// byte count and the abort check therefore happen inline with the transfer.
    /// </summary>
    private class SynchronousProgress : IProgress<long>
    {
        private readonly Action<long> _report;

        public SynchronousProgress(Action<long> report)
        {
            _report = report;
        }

        public void Report(long value) => _report(value);
    }
}
