// Stand-in for Thinktecture.IO (the package is not served here).

namespace Thinktecture.IO;

/// <summary>
/// Each member calls the System.IO.Directory method of the same name.
/// </summary>
public interface IDirectory
{
    bool Exists(string path);
    void CreateDirectory(string path);
    void Delete(string path, bool recursive);
}

public class DirectoryAdapter : IDirectory
{
    public bool Exists(string path) => Directory.Exists(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void Delete(string path, bool recursive) => Directory.Delete(path, recursive);
}
