/*
 * Test harness that starts a server in-process on a free loopback port with its own data directory
 * and waits until it answers. It offers helpers to post, get, poll and decrypt output packages.
 * Disposing it cancels the server's token source.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Evvovik.LoggingForwarderService.Tests;

public sealed class Lfs : IDisposable
{
    private readonly CancellationTokenSource _stop;

    public Lfs(string scheme = "http", params string[] settings)
    {
        // Binding to port 0 lets the OS pick a free port; the listener is stopped at once to
        // release that port for the server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Dir = Path.Combine(Path.GetTempPath(), "lfs-test-" + Guid.NewGuid().ToString("N"));
        // Later sources override earlier ones: appsettings.json first, then the harness defaults,
        // then each 'key=value' setting from the caller.
        var config = new ConfigurationBuilder().AddJsonFile(Path.GetFullPath("appsettings.json")).AddInMemoryCollection(new Dictionary<string, string>
        {
            ["server.urls"] = $"{scheme}://127.0.0.1:{port}",
            ["loggingforwarder:storage:directory"] = Dir,
            ["loggingforwarder:bundling:maxWaitInterval"] = "01:00:00",
            ["Data:DefaultConnection:ConnectionString"] = $"Data Source={Dir}/lfs.db",
        }).AddInMemoryCollection(settings.Select(setting => KeyValuePair.Create(setting.Split('=')[0], setting.Split('=')[1]))).Build();
        _stop = new Server(config, scheme, port).StartAsync();
        // Any server certificate is accepted, so the https runs need no trusted certificate.
        var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator };
        Client = new HttpClient(handler) { BaseAddress = new Uri($"{scheme}://127.0.0.1:{port}/api/v2/Logging/") };
        Until(() => Client.GetAsync("Probe").Result.IsSuccessStatusCode);
    }

    public string Dir { get; }

    public HttpClient Client { get; }

    public string[] Output => Directory.GetFiles(Path.Combine(Dir, "FileSystemLogPackageSender_output"));

    public HttpResponseMessage Post(string action, string body, string mimeType = "text/plain") =>
        Client.PostAsync(action, new StringContent(body, null, mimeType) { Headers = { { "X-Api-Key", "key" } } }).Result;

    public string Get(string action) => Client.GetStringAsync(action).Result;

    public string LogAndSend(string body) => Post("LogAndSend", body).Content.ReadAsStringAsync().Result.Trim('"');

    /// <summary>
    /// Polls up to 300 times, 100 ms apart (about 30 s). An exception from the condition counts as
    /// not yet met.
    /// </summary>
    public static void Until(Func<bool> condition)
    {
        for (var i = 0; i < 300; i++, Thread.Sleep(100))
        {
            try
            {
                if (condition())
                {
                    return;
                }
            }
            catch (Exception)
            {
            }
        }

        Xunit.Assert.Fail("Timed out.");
    }

    public static Dictionary<string, string> Open(string file)
    {
        // A package is JSON with base64 Key, IV and Data. The RSA-OAEP-SHA256 key from lfs-dev.pfx
        // unwraps the AES key, AES-CBC decrypts Data into a zip, and each zip entry is returned as
        // text by name.
        var package = JsonDocument.Parse(File.ReadAllBytes(file)).RootElement;
        using var cert = new X509Certificate2("lfs-dev.pfx", "lfs-dev");
        using var aes = Aes.Create();
        aes.Key = cert.GetRSAPrivateKey().Decrypt(package.GetProperty("Key").GetBytesFromBase64(), RSAEncryptionPadding.OaepSHA256);
        var zip = aes.DecryptCbc(package.GetProperty("Data").GetBytesFromBase64(), package.GetProperty("IV").GetBytesFromBase64());
        return new ZipArchive(new MemoryStream(zip)).Entries.ToDictionary(entry => entry.Name, entry => new StreamReader(entry.Open()).ReadToEnd());
    }

    public void Dispose() => _stop.Cancel();
}
