/*
 * Holds one received log: its payload and request headers. Disposing the entry disposes the
 * payload.
 */
namespace Evvovik.LoggingForwarderService;

public class LogEntry : IDisposable
{
    public LogEntry(IPayload payload, Dictionary<string, List<string>> headers)
    {
        Payload = payload;
        Headers = headers;
    }

    public IPayload Payload { get; }

    public Dictionary<string, List<string>> Headers { get; }

    public void Dispose() => Payload.Dispose();
}
