/*
 * Exposes a shutdown token and collects asynchronous stop callbacks that run when the service
 * stops.
 */
namespace Evvovik.LoggingForwarderService;

public interface ILfsLifecycle
{
    CancellationToken CancellationToken { get; }
    void Register(Func<Task> stop);
}
