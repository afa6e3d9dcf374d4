/*
 * Paces sending after failures. OnFailure sets a retry time, CanSend stays false until that time,
 * and OnSuccess clears it. All three methods take one lock around the shared failure count and
 * retry time.
 */
namespace Evvovik.LoggingForwarderService.Policy;

public interface ILogSenderPolicy
{
    bool CanSend();
    void OnSuccess();
    void OnFailure();
}

public class LogSenderPolicy : ILogSenderPolicy
{
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly TimeSpan _initialRetryInterval;
    private readonly TimeSpan _maxRetryInterval;
    private readonly int _maxRetriesBeforeCircuitBreaker;
    private readonly TimeSpan _circuitBreakerInterval;
    private readonly object _lock = new object();
    private int _failures;
    /// <summary>
    /// MinValue lets CanSend return true before any failure.
    /// </summary>
    private DateTime _nextTryUtc = DateTime.MinValue;

    public LogSenderPolicy(IDateTimeProvider dateTimeProvider, TimeSpan initialRetryInterval, TimeSpan maxRetryInterval, int maxRetriesBeforeCircuitBreaker, TimeSpan circuitBreakerInterval)
    {
        _dateTimeProvider = dateTimeProvider;
        _initialRetryInterval = initialRetryInterval;
        _maxRetryInterval = maxRetryInterval;
        _maxRetriesBeforeCircuitBreaker = maxRetriesBeforeCircuitBreaker;
        _circuitBreakerInterval = circuitBreakerInterval;
    }

    public bool CanSend()
    {
        lock (_lock)
        {
            return _dateTimeProvider.UtcNow >= _nextTryUtc;
        }
    }

    public void OnSuccess()
    {
        lock (_lock)
        {
            _failures = 0;
            _nextTryUtc = DateTime.MinValue;
        }
    }

    public void OnFailure()
    {
        lock (_lock)
        {
            _failures++;
            TimeSpan wait;
            // Reaching the threshold waits the breaker interval and restarts the count. With a
            // threshold of 4, the fourth failure waits the breaker interval and the fifth waits
            // the initial interval again.
            if (_failures >= _maxRetriesBeforeCircuitBreaker)
            {
                wait = _circuitBreakerInterval;
                _failures = 0;
            }
            else
            {
                // The wait doubles with each failure up to the cap. With a 1 s initial interval
                // and a 3 s maximum, failures 1, 2 and 3 wait 1 s, 2 s and 3 s; the third would be
                // 4 s but is capped.
                wait = TimeSpan.FromTicks((long)Math.Min(_initialRetryInterval.Ticks * Math.Pow(2, _failures - 1), _maxRetryInterval.Ticks));
            }

            _nextTryUtc = _dateTimeProvider.UtcNow + wait;
        }
    }
}
