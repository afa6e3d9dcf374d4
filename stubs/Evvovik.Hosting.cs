// Stand-in for the maker's Evvovik.Hosting library, with SQLite in place of SQL Server.
using System.Globalization;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.OpenApi;
using Evvovik.IO;
using Evvovik.Net.Http;
using Evvovik.Registration;
using Evvovik.Threading;
using Thinktecture.IO;

namespace Evvovik.Hosting;

/// <summary>
/// Builds an Autofac container: the subclass registers first, then the service collection is
/// populated into it. Database contexts use SQLite with a required connection string. The shared
/// logger is named by the prefix without its trailing underscores, and Swagger lists only actions
/// with an HTTP method. Missing required config keys throw; GetConfigValueAsBoolean returns the
/// default for missing or unparsable values.
/// </summary>
public abstract class StartupBase : IStartup
{
    private readonly IConfiguration _configuration;

    protected StartupBase(IHostingEnvironment hostingEnvironment, IConfiguration configuration, string scheme, int port)
    {
        HostingEnvironment = hostingEnvironment;
        _configuration = configuration;
    }

    protected IHostingEnvironment HostingEnvironment { get; }

    IServiceProvider IStartup.ConfigureServices(IServiceCollection services)
    {
        var builder = new ContainerBuilder();
        ConfigureServices(builder, services);
        builder.Populate(services);
        return new AutofacServiceProvider(builder.Build());
    }

    void IStartup.Configure(IApplicationBuilder app) => Configure(app);

    protected abstract void ConfigureServices(ContainerBuilder builder, IServiceCollection services);

    protected abstract void Configure(IApplicationBuilder app);

    protected void AddDefaultServices<T>(ContainerBuilder builder, IServiceCollection services, string prefix)
    {
        services.AddLogging(logging => logging.AddConsole());
        services.AddSingleton(provider => provider.GetRequiredService<ILoggerFactory>().CreateLogger(prefix.TrimEnd('_')));
        services.AddControllers().AddApplicationPart(typeof(T).Assembly);
        services.AddSingleton<IFileSystem, FileSystem>();
        services.AddSingleton<IDirectory, DirectoryAdapter>();
        services.AddSingleton<IThreadingUtility, ThreadingUtility>();
        services.AddSingleton<IPeriodicTaskFactory, PeriodicTaskFactory>();
        services.AddSingleton<IHttpClientFactory, HttpClientFactory>();
        services.AddSingleton<IServiceProviderFactory, ServiceProviderFactory>();
        services.AddSingleton<DiscoveryRuntimeInfo>();
    }

    protected void AddConfigurationWebServices(ContainerBuilder builder, IServiceCollection services)
    {
    }

    protected void AddScopedDatabaseContext<T>(ContainerBuilder builder, IServiceCollection services, string connectionStringKey) where T : DbContext
    {
        var connectionString = GetConfigValue(connectionStringKey, false);
        services.AddDbContext<T>(options => options.UseSqlite(connectionString));
    }

    protected void ConfigureSwaggerApiDocumentation(ContainerBuilder builder, IServiceCollection services, string title, string description, string xmlPattern)
    {
        services.AddSwaggerGen(options =>
        {
            options.SwaggerDoc("v1", new OpenApiInfo { Title = title, Description = description, Version = "v1" });
            options.DocInclusionPredicate((documentName, api) => api.HttpMethod != null);
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, xmlPattern))
            {
                options.IncludeXmlComments(file);
            }
        });
    }

    protected void ConfigureDefaultServices(IApplicationBuilder app)
    {
        app.UseRouting();
        app.UseSwagger();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }

    protected string GetConfigValue(string key, bool optional)
    {
        var value = _configuration[key];
        if (value == null && !optional)
        {
            throw new InvalidOperationException($"Configuration value \"{key}\" is missing.");
        }

        return value;
    }

    protected int GetConfigValueAsInt(string key) => int.Parse(GetConfigValue(key, false), CultureInfo.InvariantCulture);

    protected TimeSpan GetConfigValueAsTimespan(string key) => TimeSpan.Parse(GetConfigValue(key, false), CultureInfo.InvariantCulture);

    protected bool GetConfigValueAsBoolean(string key, bool defaultValue) => bool.TryParse(GetConfigValue(key, true), out var value) ? value : defaultValue;
}
