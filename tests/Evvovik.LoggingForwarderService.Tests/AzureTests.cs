/*
 * Integration tests that send packages to local Azure blob and queue storage. They check the
 * upload progress endpoint through its Completed, Failed and Aborted states.
 */
using System.Net;
using Azure.Storage.Blobs;
using Azure.Storage.Queues;
using Xunit;

namespace Evvovik.LoggingForwarderService.Tests;

// Needs Azurite and stubs/storage-key-config.py on their default loopback ports, as tests/run.sh starts them.
public class AzureTests
{
    /// <summary>
    /// Setting this to false routes packages to Azure rather than to the file-system output that
    /// the other tests read.
    /// </summary>
    private const string Azure = "loggingforwarder:sendToFileSystemInsteadOfAzure=false";

    [Fact]
    public void Log_and_send_uploads_the_package_with_progress()
    {
        using var lfs = new Lfs("http", Azure);
        var id = lfs.LogAndSend("to azure");
        Lfs.Until(() => lfs.Get("UploadProgress?id=" + id).Contains("\"state\":\"Completed\""));
        // The backreference requires bytesUploaded to equal bytesTotal, for example
        // "bytesUploaded":812,"bytesTotal":812}.
        Assert.Matches("\"bytesUploaded\":(\\d+),\"bytesTotal\":\\1}", lfs.Get("UploadProgress?id=" + id));
        Assert.True(new BlobContainerClient("UseDevelopmentStorage=true", "logs").GetBlobClient(id + ".json").Exists().Value);
        Assert.Contains(new QueueClient("UseDevelopmentStorage=true", "logs").PeekMessages(32).Value, message => message.Body.ToString().Contains(id));
        // An unknown id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, lfs.Client.GetAsync("UploadProgress?id=" + Guid.NewGuid()).Result.StatusCode);
    }

    [Fact]
    public void Failed_upload_can_be_aborted_and_deleted()
    {
        // The test waits for the upload to fail with this key lookup address. Zero retry and
        // breaker intervals keep the sender from pausing between attempts.
        using var lfs = new Lfs("http", Azure, "loggingforwarder:azure:storageKeyConfigUrl=http://127.0.0.1:9/",
            "loggingforwarder:senderpolicy:initialRetryInterval=00:00:00", "loggingforwarder:senderpolicy:circuitBreakerInterval=00:00:00");
        var id = lfs.LogAndSend("kept");
        Lfs.Until(() => lfs.Get("UploadProgress?id=" + id).Contains("\"state\":\"Failed\""));
        Assert.Contains("\"state\":\"Aborted\"", lfs.Post("AbortUpload", $"\"{id}\"", "application/json").Content.ReadAsStringAsync().Result);
        // The stored package file may be removed after the response, so the test polls for it.
        Lfs.Until(() => Directory.GetFiles(lfs.Dir, id + ".json", SearchOption.AllDirectories).Length == 0);
        Assert.Contains("\"state\":\"Aborted\"", lfs.Get("UploadProgress?id=" + id));
        lfs.Post("DeleteProgress", $"\"{id}\"", "application/json");
        Assert.Equal(HttpStatusCode.NotFound, lfs.Client.GetAsync("UploadProgress?id=" + id).Result.StatusCode);
    }
}
