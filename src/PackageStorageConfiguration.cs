/*
 * Package storage settings; TempDirPath is the temp folder inside DirPath.
 */
using Evvovik.IO;

namespace Evvovik.LoggingForwarderService;

public record PackageStorageConfiguration(string DirPath, int MaxSizePerApiKey) : ITempDataDirectory
{
    public string TempDirPath => Path.Combine(DirPath, "temp");
}
