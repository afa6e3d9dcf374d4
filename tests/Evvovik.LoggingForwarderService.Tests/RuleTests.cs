/*
 * Unit tests of the sender backoff timing and of how the log queue hands out bundles, using a
 * settable clock.
 */
using Evvovik.LoggingForwarderService.Collections;
using Evvovik.LoggingForwarderService.Policy;
using Xunit;

namespace Evvovik.LoggingForwarderService.Tests;

public class RuleTests
{
    private class Clock : IDateTimeProvider
    {
        public DateTime UtcNow { get; set; } = DateTime.UnixEpoch;
    }

    [Fact]
    public void Sender_policy_waits_grow_to_the_maximum_then_the_circuit_breaker_opens()
    {
        var clock = new Clock();
        var policy = new LogSenderPolicy(clock, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), 4, TimeSpan.FromSeconds(60));
        // Each number is the expected wait after one failure: 1, 2 and 3 s as the backoff doubles
        // to its 3 s cap, then 60 s when the fourth failure opens the breaker, then 1 and 2 s
        // again. A 0 calls OnSuccess, so the next wait restarts at 1 s.
        foreach (var seconds in new[] { 1, 2, 3, 60, 1, 2, 0, 1 })
        {
            if (seconds == 0)
            {
                policy.OnSuccess();
                continue;
            }

            policy.OnFailure();
            // One tick before the wait ends, sending is refused; at the exact end it is allowed.
            clock.UtcNow += TimeSpan.FromSeconds(seconds) - TimeSpan.FromTicks(1);
            Assert.False(policy.CanSend());
            clock.UtcNow += TimeSpan.FromTicks(1);
            Assert.True(policy.CanSend());
        }
    }

    [Fact]
    public void Queue_takes_bundles_when_full_or_waited_and_cuts_them_at_size_and_count()
    {
        var clock = new Clock();
        var queue = new LogQueueFactory(new ConcurrentLogCollectionFactory(), clock).Create(10, 3, 100);
        int[] Take(DateTime waitedSinceUtc, params int[] sizes)
        {
            foreach (var size in sizes)
            {
                queue.Enqueue("key", new LogEntry(new BytesPayload("text/plain", new byte[size]), null));
            }

            return queue.TakeBundles(waitedSinceUtc).Select(bundle => bundle.Entries.Count).ToArray();
        }

        Assert.Empty(Take(clock.UtcNow.AddTicks(-1), 4, 4));
        Assert.Equal(new[] { 2 }, Take(clock.UtcNow.AddTicks(-1), 4));
        Assert.Equal(new[] { 1 }, Take(clock.UtcNow));
        Assert.Equal(new[] { 3, 1 }, Take(DateTime.MaxValue, 1, 1, 1, 1));
    }
}
