// Stand-in for the maker's Evvovik.Hosting.Configuration library.

namespace Evvovik.Hosting.Configuration;

/// <summary>
/// Scheme and port come from the first ';'-separated entry of server.urls.
/// </summary>
public class DefaultConfigurationProvider
{
    public DefaultConfigurationProvider()
    {
        Configuration = new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory())
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        var url = new Uri(Configuration["server.urls"].Split(';')[0]);
        Scheme = url.Scheme;
        Port = url.Port;
    }

    public IConfiguration Configuration { get; }

    public string Scheme { get; }

    public int Port { get; }
}
