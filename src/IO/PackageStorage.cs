/*
 * Keeps encrypted package files on disk in one folder per API key, named by the uppercase hex
 * SHA-256 of the key, with a byte quota per folder. Store moves a temp file in under a new GUID
 * name, or deletes it and returns null when the quota would be exceeded. GetPackages lists the
 * files seen by the directory watcher and parses each file name back into its id. Delete removes
 * the file.
 */
using System.Security.Cryptography;
using System.Text;

namespace Evvovik.LoggingForwarderService.IO;

public record LogPackage(Guid PackageId, string FilePath);

public interface IPackageStorage
{
    LogPackage Store(string apiKey, string packageFile);
    IEnumerable<LogPackage> GetPackages();
    void Delete(LogPackage package);
}

public class PackageStorage : IPackageStorage
{
    private readonly PackageStorageConfiguration _configuration;
    private readonly string _packagesDir;
    private readonly IWatchingLogDirectory _watchingDirectory;
    private readonly object _lock = new object();

    public PackageStorage(PackageStorageConfiguration configuration, IWatchingLogDirectoryFactory watchingLogDirectoryFactory)
    {
        _configuration = configuration;
        _packagesDir = Directory.CreateDirectory(Path.Combine(configuration.DirPath, "packages")).FullName;
        _watchingDirectory = watchingLogDirectoryFactory.Create(_packagesDir);
    }

    public LogPackage Store(string apiKey, string packageFile)
    {
        var keyDir = Directory.CreateDirectory(Path.Combine(_packagesDir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey)))));
        lock (_lock)
        {
            // Example: a 10 MB quota, 9.5 MB already stored and a 1 MB file gives 10.5 MB, so the
            // file is deleted and null is returned. The lock keeps this instance's size check and
            // move together.
            if (keyDir.EnumerateFiles().Sum(file => file.Length) + new FileInfo(packageFile).Length > _configuration.MaxSizePerApiKey)
            {
                File.Delete(packageFile);
                return null;
            }

            var packageId = Guid.NewGuid();
            var package = new LogPackage(packageId, Path.Combine(keyDir.FullName, packageId + ".json"));
            File.Move(packageFile, package.FilePath);
            return package;
        }
    }

    public IEnumerable<LogPackage> GetPackages() =>
        _watchingDirectory.Files.Select(file => new LogPackage(Guid.Parse(Path.GetFileNameWithoutExtension(file)), file));

    public void Delete(LogPackage package) => File.Delete(package.FilePath);
}
