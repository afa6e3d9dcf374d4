/*
 * Pairs an HTTP status with a message. Only 200 OK counts as successful.
 */
using System.Net;

namespace Evvovik.LoggingForwarderService.DTO;

public record FilterResult(HttpStatusCode StatusCode, string Message)
{
    public bool Successful => StatusCode == HttpStatusCode.OK;
}
