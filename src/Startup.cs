/*
 * Configures dependency injection and one-time startup work for the logging forwarder on top of a
 * shared startup base class. ConfigureServices reads "loggingforwarder:" settings, creates the
 * package storage directory and loads the encryption certificate right away. It then registers a
 * factory that assembles the forwarder manager from its queue, policy, sender and encryption parts
 * and starts it when the manager is first resolved. Configure opens a scope to apply database
 * migrations and run the OnAppStart hooks of the upload manager, log encryption and controller,
 * and then hands over to the default pipeline setup. Server uses this class as its startup and
 * supplies the ILfsLifecycle instance that the manager factory resolves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Evvovik.Configuration.Web;
using Evvovik.Configuration.Web.Models;
using Evvovik.Configuration.Web.Services;
using Autofac;
using CompressionLevel = System.IO.Compression.CompressionLevel;
using Evvovik.Data.Sql.Extensions;
using Evvovik.Hosting;
using Evvovik.Hosting.Configuration;
using Evvovik.IO;
using Evvovik.LoggingForwarderService.AzureUploader;
using Evvovik.LoggingForwarderService.Collections;
using Evvovik.LoggingForwarderService.Controllers;
using Evvovik.LoggingForwarderService.IO;
using Evvovik.LoggingForwarderService.Policy;
using Evvovik.LoggingForwarderService.Sql;
using Evvovik.Net.Http;
using Evvovik.Threading;

namespace Evvovik.LoggingForwarderService
{
    /// <summary>
    /// The startup class holds all setup code for the application.
    /// </summary>
    public class Startup : Evvovik.Hosting.StartupBase
    {
        /// <summary>
        /// Relative fallback for the development web root, used when the "devWebroot:server" lookup
        /// yields null.
        /// </summary>
        private const string _DEFAULT_WEB_PATH = "../Evvovik.LoggingForwarderService.Server/wwwroot/";
        /// <summary>
        /// Supplies the scheme and port passed to the base class and is kept for the lifetime of
        /// the startup instance.
        /// </summary>
        private readonly DefaultConfigurationProvider _configProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="Startup"/> class.
        /// </summary>
        private Startup(IHostingEnvironment hostingEnvironment, IConfiguration configuration, DefaultConfigurationProvider configurationProvider)
            : base(hostingEnvironment, configuration, configurationProvider.Scheme, configurationProvider.Port)
        {
            _configProvider = configurationProvider;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Startup"/> class.
        /// </summary>
        public Startup(IHostingEnvironment hostingEnvironment, IConfiguration configuration)
            : this(hostingEnvironment, configuration, new DefaultConfigurationProvider())
        {
        }

        /// <summary>
        /// Configure the services. and other stuff.
        /// </summary>
        /// <param name="builder">The <see cref="T:Autofac.ContainerBuilder" />.</param>
        /// <param name="services">Defines a contract for a list of services.</param>
        protected override void ConfigureServices(ContainerBuilder builder, IServiceCollection services)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            services.AddSingleton<IAesFactory, AesFactory>();
            services.AddSingleton<IZipUtility, ZipUtility>();
            services.AddSingleton<IAuthenticationServerDiscovery, SrsAuthenticationServerDiscovery>();
            services.AddSingleton<IDiscoverer, NullDiscoverer>();

            // registers logging, RabbitMQ communication and localization etc.
            AddDefaultServices<Startup>(builder, services, "LoggingForwarderService_");

            // Called after AddDefaultServices, so the configuration web services are added after
            // the defaults.
            AddConfigurationWebServices(builder, services);

            // In development, front-end files are read from a directory on disk; in all other
            // environments they are read from resources embedded in this assembly.
            if (HostingEnvironment.IsDevelopment())
            {
                // Hard-coded path for your needs.
                var projectPath = GetConfigValue(
                                      "devWebroot:server"/*this is where the .spa.development.js.json.config resides*/, true) ??
                                  _DEFAULT_WEB_PATH;

                services.AddSingleton<IResourceFileProvider>(provider => new DevelopmentResourceFileProvider(
                    provider.GetRequiredService<ILogger>(), projectPath, "logforwarder.js"));
            }
            else
            {
                // Resources are looked up under the given name prefix in the assembly that
                // contains Startup, with "logforwarder.js" as the root component file.
                services.AddSingleton<IResourceFileProvider>(new ResourceFileProvider(
                    "Evvovik.LoggingForwarderService.Server.wwwroot.", typeof(Startup).GetTypeInfo().Assembly, "logforwarder.js"));
            }

            // The factory runs when the provider is first resolved, so the root component URL
            // comes from whichever IResourceFileProvider the branch above registered.
            services.AddSingleton<IMicroServiceInformationProvider>(provider =>
            {
                return new MicroServiceInformationProvider(new List<MicroServiceInformation>
                {
                    new MicroServiceInformation
                    {
                        RootComponentUrl = provider.GetService<IResourceFileProvider>().RootComponent().GetResourcePathAsUrl(),
                        RootRoutePath = "/logforwarder/...",
                        RootRouteName = "LogForwarder",
                        DefaultRoute = "LogForwarder",
                        RootComponentName = "LogForwarder",
                        MenuTranslationKey = "PLUGINS.LOGFORWARDER.DISPLAY_NAME"
                    }
                });
            });

            // Read configuration values for async logging.
            var configKeyPrefix = "loggingforwarder:";

            // Storage location and the per-API-key size limit come from configuration; the same
            // object is later registered both as itself and as ITempDataDirectory.
            var packageStorageConfig = new PackageStorageConfiguration(GetConfigValue(configKeyPrefix + "storage:directory", false),
                GetConfigValueAsInt(configKeyPrefix + "storage:maxSizePerApiKey"));

            // The directory is created while services are being configured, before the host runs,
            // so later storage code can assume it exists.
            if (!Directory.Exists(packageStorageConfig.DirPath))
            {
                Directory.CreateDirectory(packageStorageConfig.DirPath);
            }

            // The certificate is loaded eagerly, so a missing file or wrong password makes service
            // configuration fail with an exception. Later only its RSA public key is used.
            var cert = new X509Certificate2(
                GetConfigValue(configKeyPrefix + "encryption:certificatePath", false),
                GetConfigValue(configKeyPrefix + "encryption:certificatePassword", false));

            // LoggingController is registered with Autofac so that Configure can resolve it and
            // call its OnAppStart hook.
            builder.RegisterType<LoggingController>();
            services.AddSingleton(packageStorageConfig);
            services.AddSingleton<ITempDataDirectory>(packageStorageConfig);
            services.AddScoped<IConcurrentLogCollectionFactory, ConcurrentLogCollectionFactory>();

            services.AddScoped<ILoggingForwarderServiceRepository, LoggingForwarderServiceRepository>();
            services.AddSingleton<ILogSender, LogSender>();
            services.AddSingleton<IDateTimeProvider, DateTimeProvider>();
            services.AddSingleton<ILogQueueFactory, LogQueueFactory>();
            services.AddSingleton<ILogPolicyFactory, LogPolicyFactory>();
            services.AddSingleton<ILogsEncryption, LogsEncryption>();
            // As a singleton factory, this runs once, when the manager is first resolved, for
            // example by Server.StartWebHost before the host runs. Configuration values are read
            // at that moment, not at registration time.
            services.AddSingleton<ILoggingForwarderManager>(provider =>
            {
                var logger = provider.GetRequiredService<ILogger>();

                var logPolicyFactory = provider.GetRequiredService<ILogPolicyFactory>();
                // The initial log policy is looked up by the name stored in
                // "loggingforwarder:policy", and its Name is logged below.
                var logPolicy = logPolicyFactory.Get(GetConfigValue(configKeyPrefix + "policy", false));

                logger.LogInformation("Initial log policy: {LogPolicy}", logPolicy.Name);

                var logQueueFactory = provider.GetRequiredService<ILogQueueFactory>();
                // Queue limits are the bundle size, the log count per bundle and the maximum
                // queued logs per API key, all read as integers from configuration.
                var logQueue = logQueueFactory.Create(
                    GetConfigValueAsInt(configKeyPrefix + "bundling:size"),
                    GetConfigValueAsInt(configKeyPrefix + "bundling:logCount"),
                    GetConfigValueAsInt(configKeyPrefix + "queue:maxLogsPerApiKey"));
                var logSender = provider.GetRequiredService<ILogSender>();
                var logEncryption = provider.GetRequiredService<ILogsEncryption>();
                var periodicTaskFactory = provider.GetRequiredService<IPeriodicTaskFactory>();
                var dateTimeProvider = provider.GetRequiredService<IDateTimeProvider>();
                var bundlingMaxWaitIntervalTimeSpan = GetConfigValueAsTimespan(configKeyPrefix + "bundling:maxWaitInterval");

                // Only the certificate's public key is passed on, so the manager can encrypt but
                // gets no private key.
                var publicKey = cert.GetRSAPublicKey();
                var lfsLifeCycle = provider.GetRequiredService<ILfsLifecycle>();
                var threadingUtility = provider.GetRequiredService<IThreadingUtility>();
                LoggingForwarderManager lfm = new LoggingForwarderManager(
                    logger,
                    logQueue,
                    logSender,
                    logEncryption,
                    periodicTaskFactory,
                    dateTimeProvider,
                    bundlingMaxWaitIntervalTimeSpan,
                    publicKey,
                    logPolicy,
                    lfsLifeCycle,
                    threadingUtility);
                // Start is called before the instance is returned, so every consumer receives a
                // manager that is already running.
                lfm.Start();
                return lfm;
            });

            // The log directory watcher is limited to files matching "*.json".
            services.AddSingleton<IWatchingLogDirectoryFactory>(provider => new WatchingLogDirectoryFactory(
                    provider.GetRequiredService<ILogger>(),
                    provider.GetRequiredService<IFileSystem>(),
                    provider.GetRequiredService<IThreadingUtility>(),
                    "*.json"));

            services.AddSingleton<IPackageStorage, PackageStorage>();

            // Retry timing and circuit-breaker thresholds are all taken from
            // "loggingforwarder:senderpolicy:" keys when the policy is first resolved.
            services.AddSingleton<ILogSenderPolicy>(provider =>
                new LogSenderPolicy(
                    provider.GetRequiredService<IDateTimeProvider>(),
                    GetConfigValueAsTimespan(configKeyPrefix + "senderpolicy:initialRetryInterval"),
                    GetConfigValueAsTimespan(configKeyPrefix + "senderpolicy:maxRetryInterval"),
                    GetConfigValueAsInt(configKeyPrefix + "senderpolicy:maxRetriesBeforeCircuitBreaker"),
                    GetConfigValueAsTimespan(configKeyPrefix + "senderpolicy:circuitBreakerInterval")));

            services.AddSingleton(provider => new SharedAccessSignatureManager(
                provider.GetRequiredService<ILogger>(),
                provider.GetRequiredService<IHttpClientFactory>(),
                GetConfigValue(configKeyPrefix + "azure:storageKeyConfigUrl", false)));
            services.AddSingleton<AzureBlobUploader>();
            services.AddSingleton<AzureQueueUploader>();
            services.AddScoped<IUploadManager, AzureUploadManager>();

            // If the check is true, packages go to the file system through a singleton sender;
            // otherwise the Azure sender is used, registered per scope.
            if(GetConfigValueAsBoolean(configKeyPrefix + "sendToFileSystemInsteadOfAzure", true) == true)
            {
                services.AddSingleton<ILogPackageSender, FileSystemLogPackageSender>();
            } else
            {
                services.AddScoped<ILogPackageSender, AzureLogPackageSender>();
            }

            // db access.
            AddScopedDatabaseContext<LoggingForwarderServiceDatabaseContext>(builder, services,
                "Data:DefaultConnection:ConnectionString");
            // The context is also registered per scope under its interface, next to the concrete
            // registration made by AddScopedDatabaseContext.
            services.AddScoped<ILoggingForwarderServiceDatabaseContext, LoggingForwarderServiceDatabaseContext>();

            // registration of schema generator for our service.
            // and your controllers in *.Common as well.
            ConfigureSwaggerApiDocumentation(builder, services, "Evvovik LoggingForwarderService Service API", // title
                "API to forward logs to the logging service.", // description
                "Evvovik.LoggingForwarderService.*.xml"); // search pattern for controller comments.
        }

        /// <summary>
        /// Configure the application builder instance.
        /// </summary>
        /// <param name="app">Defines a class that provides the mechanisms to configure an application's request pipeline.</param>
        protected override void Configure(IApplicationBuilder app)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            // A dedicated scope lets scoped services, such as the database context and upload
            // manager, be resolved outside a request and disposed once the startup steps finish.
            using (var scope = app.ApplicationServices.GetRequiredService<IServiceScopeFactory>().CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<LoggingForwarderServiceDatabaseContext>();
                // Migrations run first, so the upload manager, encryption and controller hooks
                // below start against an up-to-date database.
                db.ApplyMigrations();

                var uploadManager = scope.ServiceProvider.GetRequiredService<IUploadManager>();
                uploadManager.OnAppStart();

                var logsEncryption = scope.ServiceProvider.GetRequiredService<ILogsEncryption>();
                logsEncryption.OnAppStart();

                var controller = scope.ServiceProvider.GetRequiredService<LoggingController>();
                controller.OnAppStart();
            }

            // The default WebAPI pipeline is set up only after all startup hooks have completed
            // without throwing.
            ConfigureDefaultServices(app); // sets up the WebAPI and dependencies.
        }
    }
}
