// Stand-in for the maker's Evvovik.Registration library: registers nowhere, reports this machine's addresses.
using System.Net;
using System.Net.NetworkInformation;
using Evvovik.Configuration.Web.Models;

namespace Evvovik.Registration;

/// <summary>
/// ServiceInfo keeps none of its arguments, and each RegistrationClient reads the machine's
/// addresses once, when it is created.
/// </summary>
public class ServiceInfo
{
    public ServiceInfo(string name, string displayName, string description, string version, Guid id, Links links)
    {
    }
}

public interface IServiceProviderFactory
{
    RegistrationClient CreateProvider(ServiceInfo info);
}

public class ServiceProviderFactory : IServiceProviderFactory
{
    public RegistrationClient CreateProvider(ServiceInfo info) => new RegistrationClient();
}

public class RegistrationClient : IDisposable
{
    public IPAddress[] DiscoveryLocalAddresses { get; } = NetworkInterface.GetAllNetworkInterfaces()
        .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
        .Select(address => address.Address).ToArray();

    public void Dispose()
    {
    }
}

public class DiscoveryRuntimeInfo
{
    public IPAddress[] LocalAddresses { get; set; }
}
