// Stand-in for the maker's Evvovik.IO library.
using System.IO.Compression;
using System.Security.Cryptography;

namespace Evvovik.IO;

/// <summary>
/// File-system, AES and zip helpers over System.IO. EnumerateFiles also searches subdirectories,
/// AES keys are 256-bit, and Zip leaves the output stream open.
/// </summary>
public interface IFileSystem
{
    Stream OpenRead(string path);
    void DeleteFile(string path);
    IEnumerable<string> EnumerateFiles(string directory, string pattern);
}

public class FileSystem : IFileSystem
{
    public Stream OpenRead(string path) => File.OpenRead(path);

    public void DeleteFile(string path) => File.Delete(path);

    public IEnumerable<string> EnumerateFiles(string directory, string pattern) => Directory.EnumerateFiles(directory, pattern, SearchOption.AllDirectories);
}

public interface ITempDataDirectory
{
    string TempDirPath { get; }
}

public interface IAesFactory
{
    Aes Create();
}

public class AesFactory : IAesFactory
{
    public Aes Create()
    {
        var aes = Aes.Create();
        aes.KeySize = 256;
        return aes;
    }
}

public interface IZipUtility
{
    void Zip(Stream output, IEnumerable<KeyValuePair<string, Stream>> entries);
}

public class ZipUtility : IZipUtility
{
    public void Zip(Stream output, IEnumerable<KeyValuePair<string, Stream>> entries)
    {
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var entry in entries)
            {
                using (var stream = archive.CreateEntry(entry.Key).Open())
                {
                    entry.Value.CopyTo(stream);
                }
            }
        }
    }
}
