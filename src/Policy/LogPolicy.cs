/*
 * Log policies are looked up by name from a fixed pair: Enabled accepts logs and Disabled refuses
 * them.
 */
namespace Evvovik.LoggingForwarderService.Policy;

public interface ILogPolicy
{
    string Name { get; }
    bool AcceptsLogs { get; }
}

public interface ILogPolicyFactory
{
    ILogPolicy Get(string name);
}

public record LogPolicy(string Name, bool AcceptsLogs) : ILogPolicy;

public class LogPolicyFactory : ILogPolicyFactory
{
    private static readonly ILogPolicy[] _policies = { new LogPolicy("Enabled", true), new LogPolicy("Disabled", false) };

    /// <summary>
    /// Matching ignores case, so "disabled" finds Disabled. Any other name, null included, throws
    /// ArgumentException.
    /// </summary>
    public ILogPolicy Get(string name) =>
        _policies.FirstOrDefault(policy => string.Equals(policy.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"Unknown log policy \"{name}\".", nameof(name));
}
