/*
 * Hands out SAS URIs for one blob container and one queue, cached under a lock. When fewer than
 * five minutes of validity remain, it fetches account settings as JSON over HTTP and builds
 * shared-key clients. It then creates the container and queue if missing and signs new URIs valid
 * for one hour. The container URI grants only create and write; the queue URI grants only add.
 */
using System.Text.Json;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Queues;
using Azure.Storage.Sas;
using Evvovik.Net.Http;

namespace Evvovik.LoggingForwarderService.AzureUploader;

public class SharedAccessSignatureManager
{
    private readonly ILogger _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly string _storageKeyConfigUrl;
    private readonly object _lock = new object();
    private (Uri Container, Uri Queue) _signatures;
    private DateTimeOffset _expiresOn;

    public SharedAccessSignatureManager(ILogger logger, IHttpClientFactory httpClientFactory, string storageKeyConfigUrl)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _storageKeyConfigUrl = storageKeyConfigUrl;
    }

    public (Uri Container, Uri Queue) GetSignatures()
    {
        lock (_lock)
        {
            // _expiresOn starts at its default value, so the first call always refreshes. Example:
            // a refresh at 12:00 expires at 13:00, and the cached pair is returned until just
            // before 12:55.
            if (_expiresOn > DateTimeOffset.UtcNow.AddMinutes(5))
            {
                return _signatures;
            }

            StorageKeyConfig config;
            using (var client = _httpClientFactory.Create())
            {
                // The HTTP call is waited on synchronously inside the lock, so concurrent callers
                // block until the refresh finishes. If the fetch throws, the cache is unchanged
                // and the next call tries again.
                config = JsonSerializer.Deserialize<StorageKeyConfig>(client.GetStringAsync(_storageKeyConfigUrl).GetAwaiter().GetResult());
            }

            var credential = new StorageSharedKeyCredential(config.AccountName, config.AccountKey);
            var container = new BlobContainerClient(new Uri(config.BlobEndpoint.TrimEnd('/') + "/" + config.Container), credential);
            var queue = new QueueClient(new Uri(config.QueueEndpoint.TrimEnd('/') + "/" + config.Queue), credential);
            container.CreateIfNotExists();
            queue.CreateIfNotExists();

            var expiresOn = DateTimeOffset.UtcNow.AddHours(1);
            _signatures = (container.GenerateSasUri(BlobContainerSasPermissions.Create | BlobContainerSasPermissions.Write, expiresOn),
                queue.GenerateSasUri(QueueSasPermissions.Add, expiresOn));
            // The expiry is stored only after both URIs were generated. A failure while signing
            // leaves the old expiry, so the next call refreshes again.
            _expiresOn = expiresOn;
            _logger.LogInformation("Signed storage access for container {Container} and queue {Queue} until {ExpiresOn}.", config.Container, config.Queue, expiresOn);
            return _signatures;
        }
    }

    private record StorageKeyConfig(string AccountName, string AccountKey, string BlobEndpoint, string QueueEndpoint, string Container, string Queue);
}
