/*
 * Names the service and the HTTP header that carries the API key.
 */
namespace Evvovik.LoggingForwarderService;

public static class LoggingForwarderConstants
{
    public const string ServiceName = "LoggingForwarderService";
    public const string ApiKeyHttpHeader = "X-Api-Key";
}
