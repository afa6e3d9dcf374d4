// Stand-in for the maker's Evvovik.Threading library.

namespace Evvovik.Threading;

/// <summary>
/// StartNew runs the action as a long-running task. A periodic task runs its action and then waits
/// the interval, repeating until Dispose cancels it and waits for it to end.
/// </summary>
public interface IThreadingUtility
{
    Task StartNew(Action action);
}

public class ThreadingUtility : IThreadingUtility
{
    public Task StartNew(Action action) => Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
}

public interface IPeriodicTask : IDisposable
{
    void Start();
}

public interface IPeriodicTaskFactory
{
    IPeriodicTask Create(Action action, TimeSpan interval);
}

public class PeriodicTaskFactory : IPeriodicTaskFactory
{
    public IPeriodicTask Create(Action action, TimeSpan interval) => new PeriodicTask(action, interval);

    private class PeriodicTask : IPeriodicTask
    {
        private readonly Action _action;
        private readonly TimeSpan _interval;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private Task _task = Task.CompletedTask;

        public PeriodicTask(Action action, TimeSpan interval)
        {
            _action = action;
            _interval = interval;
        }

        public void Start() => _task = Task.Run(async () =>
        {
            while (!_cancellation.IsCancellationRequested)
            {
                _action();
                await Task.WhenAny(Task.Delay(_interval, _cancellation.Token));
            }
        });

        public void Dispose()
        {
            _cancellation.Cancel();
            _task.Wait();
        }
    }
}
