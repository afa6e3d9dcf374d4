/*
 * Coordinates shutdown. StopLifecycle cancels the shared token, invokes every registered stop
 * callback under the lock, clears the list and returns the callbacks' tasks for the caller to
 * await. A callback registered after a stop runs only on a later stop.
 */
namespace Evvovik.LoggingForwarderService.Lifecycle;

public class LfsLifecycle : ILfsLifecycle
{
    private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
    private readonly List<Func<Task>> _stops = new List<Func<Task>>();

    public CancellationToken CancellationToken => _cancellation.Token;

    public void Register(Func<Task> stop)
    {
        lock (_stops)
        {
            _stops.Add(stop);
        }
    }

    public Task[] StopLifecycle()
    {
        _cancellation.Cancel();
        lock (_stops)
        {
            var tasks = _stops.Select(stop => stop()).ToArray();
            _stops.Clear();
            return tasks;
        }
    }
}
