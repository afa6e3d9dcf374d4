/*
 * Adapts the package-sender contract to the upload manager. Sending a package is one synchronous
 * call to IUploadManager.Upload.
 */
using Evvovik.LoggingForwarderService.IO;

namespace Evvovik.LoggingForwarderService.AzureUploader;

public class AzureLogPackageSender : ILogPackageSender
{
    private readonly IUploadManager _uploadManager;

    public AzureLogPackageSender(IUploadManager uploadManager)
    {
        _uploadManager = uploadManager;
    }

    public void Send(LogPackage package) => _uploadManager.Upload(package);
}
