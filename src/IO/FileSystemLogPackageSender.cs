/*
 * Sends a package by copying its file into an output folder under the package storage directory. A
 * file with the same name is overwritten, so repeated sends of one package leave a single copy.
 */
namespace Evvovik.LoggingForwarderService.IO;

public interface ILogPackageSender
{
    void Send(LogPackage package);
}

public class FileSystemLogPackageSender : ILogPackageSender
{
    private readonly string _outputDir;

    public FileSystemLogPackageSender(PackageStorageConfiguration configuration)
    {
        _outputDir = Path.Combine(configuration.DirPath, "FileSystemLogPackageSender_output");
    }

    public void Send(LogPackage package)
    {
        Directory.CreateDirectory(_outputDir);
        File.Copy(package.FilePath, Path.Combine(_outputDir, Path.GetFileName(package.FilePath)), true);
    }
}
