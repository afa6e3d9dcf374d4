/*
 * Streams a package file into a blob named after the package id, in the container given by a SAS
 * URI. It passes byte progress to the caller's handler and stops when the token is cancelled.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Evvovik.LoggingForwarderService.IO;

namespace Evvovik.LoggingForwarderService.AzureUploader;

public class AzureBlobUploader
{
    public void Upload(Uri containerSasUri, LogPackage package, IProgress<long> progress, CancellationToken cancellationToken)
    {
        // The blob name is the package id plus ".json". AzureQueueUploader builds the same name
        // for its queue message.
        var blob = new BlobContainerClient(containerSasUri).GetBlobClient(package.PackageId + ".json");
        using (var stream = File.OpenRead(package.FilePath))
        {
            blob.Upload(stream, new BlobUploadOptions { ProgressHandler = progress }, cancellationToken);
        }
    }
}
