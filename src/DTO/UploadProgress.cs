/*
 * Describes one package upload as a row holding its state, bytes sent so far and total bytes. The
 * state is serialised to JSON by name. The repository stores UploadProgress rows and returns them
 * through the read-only interface.
 */
using System.Text.Json.Serialization;

namespace Evvovik.LoggingForwarderService.DTO;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UploadState
{
    Uploading,
    Completed,
    Failed,
    Aborted
}

public interface IUploadProgress
{
    Guid Id { get; }
    UploadState State { get; }
    long BytesUploaded { get; }
    long BytesTotal { get; }
}

public class UploadProgress : IUploadProgress
{
    public Guid Id { get; set; }

    public UploadState State { get; set; }

    public long BytesUploaded { get; set; }

    public long BytesTotal { get; set; }
}
