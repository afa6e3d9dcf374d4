/*
 * Two IPayload implementations carry a log body with its MIME type and length: one holds it in
 * memory, the other in a file. Each OpenRead call returns a fresh stream. Disposing the file-based
 * payload deletes its file, so that payload owns the file.
 */
using Evvovik.IO;

namespace Evvovik.LoggingForwarderService;

public interface IPayload : IDisposable
{
    string MimeType { get; }
    long Length { get; }
    Stream OpenRead();
}

public class BytesPayload : IPayload
{
    private readonly byte[] _bytes;

    public BytesPayload(string mimeType, byte[] bytes)
    {
        MimeType = mimeType;
        _bytes = bytes;
    }

    public string MimeType { get; }

    public long Length => _bytes.Length;

    /// <summary>
    /// The stream is read-only, and each caller gets its own stream.
    /// </summary>
    public Stream OpenRead() => new MemoryStream(_bytes, false);

    public void Dispose()
    {
    }
}

public class FileSystemPayload : IPayload
{
    private readonly IFileSystem _fileSystem;
    private readonly string _file;

    public FileSystemPayload(IFileSystem fileSystem, string mimeType, string file, long length)
    {
        _fileSystem = fileSystem;
        MimeType = mimeType;
        _file = file;
        // Length is stored as given and is not read from the file.
        Length = length;
    }

    public string MimeType { get; }

    public long Length { get; }

    public Stream OpenRead() => _fileSystem.OpenRead(_file);

    public void Dispose() => _fileSystem.DeleteFile(_file);
}
