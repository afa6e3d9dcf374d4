/*
 * Puts the UTC clock behind an interface, so callers such as the log queue can be given another
 * clock.
 */
namespace Evvovik.LoggingForwarderService;

public interface IDateTimeProvider
{
    DateTime UtcNow { get; }
}

public class DateTimeProvider : IDateTimeProvider
{
    public DateTime UtcNow => DateTime.UtcNow;
}
