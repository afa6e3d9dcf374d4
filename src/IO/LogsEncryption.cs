/*
 * Turns a list of log entries into an encrypted package file. Each entry becomes two zip members:
 * its payload, and a JSON description of its MIME type and headers. The zip is encrypted with the
 * factory's AES instance in CBC mode, and the AES key is wrapped with the RSA public key using
 * OAEP with SHA-256. The package, with the API key and IV, is written as JSON into the temp
 * directory and its path is returned. OnAppStart wipes that directory.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Evvovik.IO;

namespace Evvovik.LoggingForwarderService.IO;

public interface ILogsEncryption
{
    string Encrypt(string apiKey, IReadOnlyList<LogEntry> entries, RSA publicKey);
    void OnAppStart();
}

public class LogsEncryption : ILogsEncryption
{
    private readonly IAesFactory _aesFactory;
    private readonly IZipUtility _zipUtility;
    private readonly ITempDataDirectory _tempDataDirectory;

    public LogsEncryption(IAesFactory aesFactory, IZipUtility zipUtility, ITempDataDirectory tempDataDirectory)
    {
        _aesFactory = aesFactory;
        _zipUtility = zipUtility;
        _tempDataDirectory = tempDataDirectory;
    }

    public void OnAppStart()
    {
        if (Directory.Exists(_tempDataDirectory.TempDirPath))
        {
            Directory.Delete(_tempDataDirectory.TempDirPath, true);
        }
    }

    public string Encrypt(string apiKey, IReadOnlyList<LogEntry> entries, RSA publicKey)
    {
        var zipEntries = new List<KeyValuePair<string, Stream>>();
        using (var zip = new MemoryStream())
        using (var aes = _aesFactory.Create())
        {
            try
            {
                // Members are named by position, so entry 0 yields "0.payload" and "0.json".
                for (var i = 0; i < entries.Count; i++)
                {
                    var description = JsonSerializer.SerializeToUtf8Bytes(new { entries[i].Payload.MimeType, entries[i].Headers });
                    zipEntries.Add(new KeyValuePair<string, Stream>(i + ".payload", entries[i].Payload.OpenRead()));
                    zipEntries.Add(new KeyValuePair<string, Stream>(i + ".json", new MemoryStream(description)));
                }

                _zipUtility.Zip(zip, zipEntries);
            }
            finally
            {
                // Every stream opened so far is disposed, even when opening a later payload or
                // zipping throws.
                zipEntries.ForEach(entry => entry.Value.Dispose());
            }

            // System.Text.Json writes the byte arrays Key, IV and Data as base64 strings.
            var package = new
            {
                ApiKey = apiKey,
                Key = publicKey.Encrypt(aes.Key, RSAEncryptionPadding.OaepSHA256),
                aes.IV,
                Data = aes.EncryptCbc(zip.ToArray(), aes.IV)
            };
            // Format "N" gives 32 hex digits without hyphens. The caller hands this path to
            // package storage, which moves or deletes the file.
            var file = Path.Combine(Directory.CreateDirectory(_tempDataDirectory.TempDirPath).FullName, Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllBytes(file, JsonSerializer.SerializeToUtf8Bytes(package));
            return file;
        }
    }
}
