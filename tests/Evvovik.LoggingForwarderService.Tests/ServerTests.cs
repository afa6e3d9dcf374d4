/*
 * End-to-end tests against an in-process server that writes to the file-system output. They cover
 * swagger over both schemes, bundling and encryption, error codes, retries of stored packages and
 * log policy changes.
 */
using System.Net;
using Xunit;

namespace Evvovik.LoggingForwarderService.Tests;

public class ServerTests
{
    [Theory]
    [InlineData("http")]
    [InlineData("https")]
    public void Serves_probe_and_swagger(string scheme)
    {
        using var lfs = new Lfs(scheme);
        Assert.Contains("/api/v2/Logging/LogAndSend", lfs.Get("/swagger/v1/swagger.json"));
    }

    [Fact]
    public void Log_bundles_encrypts_and_forwards_packages()
    {
        var lfs = new Lfs("http", "loggingforwarder:bundling:logCount=2", "loggingforwarder:registerWithSRS=false");
        // The server's own startup package arrives first, holding "LFS started".
        Lfs.Until(() => lfs.Output.Length == 1);
        Assert.Equal("LFS started", Lfs.Open(lfs.Output[0])["0.payload"]);

        lfs.Post("Log", "first", "application/json");
        // The API key may also come as a query parameter instead of a header.
        lfs.Client.PostAsync("Log?X-Api-Key=key", new StringContent("second")).Wait();
        Lfs.Until(() => lfs.Output.Length == 2);
        // Two logs make a four-entry bundle: one payload entry and one JSON metadata entry per
        // log.
        var bundle = lfs.Output.Select(Lfs.Open).Single(entries => entries.Count == 4);
        Assert.Equal("first", bundle["0.payload"]);
        Assert.Contains("\"MimeType\":\"application/json", bundle["0.json"]);
        Assert.Contains("\"X-Api-Key\":[\"key\"]", bundle["0.json"]);
        Assert.Equal("second", bundle["1.payload"]);

        var large = new string('x', 2 * 1024 * 1024);
        lfs.Post("Log", large);
        // Shutdown still forwards the queued 2 MiB log and a final "LFS shutdown" package, and it
        // leaves the controller's payload folder empty.
        lfs.Dispose();
        var payloads = lfs.Output.Select(file => Lfs.Open(file)["0.payload"]).ToList();
        Assert.Contains(large, payloads);
        Assert.Contains("LFS shutdown", payloads);
        Assert.Empty(Directory.GetFiles(Path.Combine(lfs.Dir, "LoggingController_payload")));
    }

    [Fact]
    public void Log_and_send_answers_errors_and_the_package_id()
    {
        using var lfs = new Lfs("http", "loggingforwarder:queue:maxLogsPerApiKey=1", "loggingforwarder:storage:maxSizePerApiKey=3000");
        Assert.Equal(HttpStatusCode.BadRequest, lfs.Client.PostAsync("Log", new StringContent("no key")).Result.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, lfs.Post("LogAndSend", "").StatusCode);
        Assert.Equal(HttpStatusCode.OK, lfs.Post("Log", "one").StatusCode);
        // With one log allowed per key, the second log is refused with 429.
        Assert.Equal(HttpStatusCode.TooManyRequests, lfs.Post("Log", "two").StatusCode);

        var id = lfs.LogAndSend("now");
        Assert.Contains(Path.Combine(lfs.Dir, "FileSystemLogPackageSender_output", id + ".json"), lfs.Output);
        // Two hundred GUIDs make 7200 characters, over the 3000 storage limit per key, so the
        // answer is 507 and nothing stays under packages.
        Assert.Equal(HttpStatusCode.InsufficientStorage, lfs.Post("LogAndSend", string.Concat(Enumerable.Range(0, 200).Select(i => Guid.NewGuid()))).StatusCode);
        Assert.Empty(Directory.GetFiles(Path.Combine(lfs.Dir, "packages"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void Failed_packages_stay_stored_and_are_retried()
    {
        using var lfs = new Lfs();
        var output = Path.Combine(lfs.Dir, "FileSystemLogPackageSender_output");
        Lfs.Until(() => lfs.Output.Length == 1);
        // A plain file in place of the output folder makes sending fail, so the package stays
        // under packages. Deleting the file lets the retry write it out.
        Directory.Delete(output, true);
        File.WriteAllText(output, "");
        lfs.Post("LogAndSend", "stored");
        Assert.Single(Directory.GetFiles(Path.Combine(lfs.Dir, "packages"), "*.json", SearchOption.AllDirectories));
        File.Delete(output);
        Lfs.Until(() => lfs.Output.Length == 1);
    }

    [Fact]
    public void Log_policy_changes_and_disabled_rejects_logs()
    {
        using var lfs = new Lfs();
        Assert.Equal("\"Enabled\"", lfs.Get("GetLogPolicy"));
        lfs.Post("ChangeLogPolicy", "\"Disabled\"", "application/json");
        Assert.Equal(HttpStatusCode.Forbidden, lfs.Post("Log", "x").StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, lfs.Post("LogAndSend", "x").StatusCode);
        // An unknown name is refused, and the policy stays Disabled.
        Assert.False(lfs.Post("ChangeLogPolicy", "\"Unknown\"", "application/json").IsSuccessStatusCode);
        Assert.Equal("\"Disabled\"", lfs.Get("GetLogPolicy"));
    }
}
