/*
 * Posts a JSON message with the package id and its blob name to the queue given by a SAS URI. The
 * blob name matches the one AzureBlobUploader writes.
 */
using System.Text.Json;
using Azure.Storage.Queues;
using Evvovik.LoggingForwarderService.IO;

namespace Evvovik.LoggingForwarderService.AzureUploader;

public class AzureQueueUploader
{
    public void Send(Uri queueSasUri, LogPackage package) =>
        new QueueClient(queueSasUri).SendMessage(JsonSerializer.Serialize(new { package.PackageId, BlobName = package.PackageId + ".json" }));
}
