/*
 * Builds an ASP.NET Core web host for the logging forwarder, runs it until a caller-owned
 * cancellation token source is cancelled, and stops its components in an orderly way. StartAsync
 * runs the host on a background task, while Start blocks the calling thread. Both build the host
 * through CreateWebHost, which refuses while _isStarted is set, and then run StartWebHost. That
 * method either registers the service through the service provider factory or skips registration,
 * sends an "LFS started" message, and blocks on the host. Cancelling the caller's source sends a
 * shutdown message, waits a bounded time for lifecycle components, and only then stops the host.
 */
using System;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Evvovik.Configuration.Web.Models;
using Evvovik.LoggingForwarderService.Lifecycle;
using Evvovik.Registration;

namespace Evvovik.LoggingForwarderService
{
    public class Server
    {
        /// <summary>
        /// Shared configuration: passed whole into the web host and DI container, and read directly
        /// for shutdown, registration, certificate and API-key settings.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Compared case-insensitively with "https" to decide whether Kestrel gets TLS, and also
        /// used in the advertised registration links.
        /// </summary>
        private readonly string _scheme;
        /// <summary>
        /// In this class the port only appears in the advertised registration links, not in the
        /// Kestrel setup.
        /// </summary>
        private readonly int _port;
        /// <summary>
        /// Set just before the host starts running and cleared when it stops or fails;
        /// CreateWebHost throws while it is true.
        /// </summary>
        private bool _isStarted;

        /// <summary>
        /// Initializes a new instance of the <see cref="Server"/> class.
        /// </summary>
        /// <param name="config">The configuration.</param>
        public Server(IConfiguration config, string scheme, int port)
        {
            _config = config;
            _scheme = scheme;
            _port = port;
        }

        /// <summary>
        /// Starts the application server on a background task.
        /// </summary>
        /// <returns>A new cancellation token, which can be used to stop the server.</returns>
        public CancellationTokenSource StartAsync()
        {
            // The host is built on the caller's thread, so the "already started" exception reaches
            // the caller instead of being lost inside the background task.
            var host = CreateWebHost();
            var source = new CancellationTokenSource();

            // The task is not awaited; the returned source is the only handle, and cancelling it
            // triggers the shutdown callback registered in StartWebHost.
            Task.Run(() => StartWebHost(host, source));
            return source;
        }

        /// <summary>
        /// Starts the application server process in the current process.
        /// </summary>
        /// <param name="cancellationTokenSource">A cancellation token that is used to share a common event to stop the server.</param>
        public bool Start(CancellationTokenSource cancellationTokenSource)
        {
            var host = CreateWebHost();
            // Blocks until the host stops, then returns StartWebHost's result.
            return StartWebHost(host, cancellationTokenSource);
        }

        private bool StartWebHost(IWebHost host, CancellationTokenSource cancellationTokenSource)
        {
            // All services the shutdown callback needs are resolved here, before the host runs,
            // and captured by the closure; GetRequiredService throws if any is missing.
            var logger = host.Services.GetRequiredService<ILogger>();
            var discoveryInfo = host.Services.GetRequiredService<DiscoveryRuntimeInfo>();
            var loggingForwarderManager = host.Services.GetRequiredService<ILoggingForwarderManager>();
            var serviceProviderFactory = host.Services.GetRequiredService<IServiceProviderFactory>();
            var lfsLifeCycle = host.Services.GetRequiredService<LfsLifecycle>();

            logger.LogInformation("Started WebAPI on {WebApiUrl}", _config.GetSection("server.urls").Value);

            // A separate internal source stops the host, so RunAsync ends only after the shutdown
            // message and component stop in the callback have finished.
            using (var serverCts = new CancellationTokenSource())
            {
                // If the caller's token is already cancelled, Register runs the callback at once
                // on this thread. The registration is disposed before serverCts, so a later cancel
                // no longer reaches the disposed source.
                using var registration = cancellationTokenSource.Token.Register(() =>
                {
                    try
                    {
                        SendMessage(_config, loggingForwarderManager, "LFS shutdown");

                        var stopTasks = lfsLifeCycle.StopLifecycle();

                        var shutdownDelay = GetShutdownDelay(logger);
                        // Runs on the thread that called Cancel and blocks it for up to the delay,
                        // e.g. 5 seconds by default; false means some tasks were still running.
                        if (!Task.WaitAll(stopTasks, shutdownDelay))
                        {
                            logger.LogWarning("Not all LFS components managed to end their work after {time} secs.", shutdownDelay.TotalSeconds);
                        }
                    }
                    finally
                    {
                        // In the finally block the host is stopped even if sending the message or
                        // stopping components throws.
                        serverCts.Cancel();
                    }
                });

                try
                {
                    // For deployments using IIS, the configuration says NOT to add the service (we assume, that there is only one LFS per IIS instance).
                    var config = _config.GetSection("loggingforwarder:registerWithSRS");
                    // Only a value that bool.TryParse reads as false, such as "false" or "False",
                    // skips registration; a missing or unparseable value takes the registration
                    // branch.
                    if (config != null && bool.TryParse(config.Value, out var val) && val == false)
                    {
                        _isStarted = true;

                        SendMessage(_config, loggingForwarderManager, "LFS started");

                        // blocks and waits, until process will be killed.
                        host.RunAsync(serverCts.Token).GetAwaiter().GetResult();
                        _isStarted = false;
                    }
                    else
                    {
                        // All three links share the configured scheme and port and differ only in
                        // their paths.
                        var info = new ServiceInfo(LoggingForwarderConstants.ServiceName, // as defined in LF configuration files
                            "Evvovik LoggingForwarderService Service", //  displayName
                            "Takes and forwards log entries to the logging service.", // description
                            "1.0", new Guid("{5B8FFB89-0C7E-431B-BBBA-BEA25DD6E07D}"), // as defined in LF configuration files
                            new Links
                            {
                                Server = new Link(_scheme, _port, "/"),
                                Api = new Link(_scheme, _port, "/api/v2/"),
                                Configuration = new Link(_scheme, _port, "/configuration/")
                            });

                        // The provider returned for this service info is disposed only after
                        // RunAsync returns, so it stays alive for the host's whole lifetime.
                        using (var client = serviceProviderFactory.CreateProvider(info))
                        {
                            // The local addresses are copied into the singleton
                            // DiscoveryRuntimeInfo so other services resolved from the host can
                            // read them.
                            discoveryInfo.LocalAddresses = client.DiscoveryLocalAddresses;

                            _isStarted = true;

                            SendMessage(_config, loggingForwarderManager, "LFS started");

                            host.RunAsync(serverCts.Token).GetAwaiter().GetResult();
                            _isStarted = false;
                        }
                    }

                    // Both normal paths reach here only after the host has stopped, so a completed
                    // run returns false.
                    return false;
                }
                catch (Exception ex)
                {
                    // Clearing the flag lets CreateWebHost be called again after a failed start;
                    // the exception is rethrown unchanged after logging.
                    _isStarted = false;

                    logger.LogError(0, ex, "Error during start.");
                    throw;
                }
            }

        }

        /// <summary>
        /// A blank or missing value gives 5 seconds. Otherwise TimeSpan.Parse is used, so
        /// "00:00:10" gives 10 seconds while a bare "10" means 10 days. Any parse failure is logged
        /// and falls back to 5 seconds.
        /// </summary>
        private TimeSpan GetShutdownDelay(ILogger logger)
        {
            try
            {
                var config = _config.GetSection("loggingforwarder:maxShutdownDelay");
                var configValue = config?.Value;

                return string.IsNullOrWhiteSpace(configValue) ? TimeSpan.FromSeconds(5) : TimeSpan.Parse(configValue);
            }
            catch (Exception ex)
            {
                logger.LogError(0, ex, "Configuration value \"loggingforwarder:maxShutdownDelay\" is not a valid timespan.");
                return TimeSpan.FromSeconds(5);
            }
        }

        private IWebHost CreateWebHost()
        {
            if (_isStarted)
            {
                throw new InvalidOperationException("The server is started already.");
            }

            // Content and web roots depend on the process working directory, with wwwroot directly
            // beneath it.
            var projectPath = Directory.GetCurrentDirectory();
            var webPath = Path.Combine(projectPath, "wwwroot");
            return new WebHostBuilder()
                .UseConfiguration(_config).UseContentRoot(projectPath).UseWebRoot(webPath)
                .UseKestrel(options =>
                {
                    // For any scheme other than "https", this code configures no TLS, and Kestrel
                    // keeps its defaults.
                    if (StringComparer.OrdinalIgnoreCase.Equals(_scheme, "https"))
                    {
                        // The certificate comes from the "server:certPath" and
                        // "server:certPassword" keys, and the allowed protocols are limited to TLS
                        // 1.1 and 1.2.
                        var httpsOptions = new HttpsConnectionAdapterOptions
                        {
                            ServerCertificate = GetCertificate(_config),
                            SslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12
                        };

                        // Applying the options through endpoint defaults makes every endpoint
                        // Kestrel configures use HTTPS.
                        options.ConfigureEndpointDefaults(listenOptions => listenOptions.UseHttps(httpsOptions));
                    }
                })
                .UseStartup<Startup>()
                .ConfigureServices(s =>
                            {
                                s.AddSingleton(_config);

                                // One LfsLifecycle instance is registered both as itself and as
                                // ILfsLifecycle. StartWebHost resolves the concrete type, while
                                // Startup's manager factory resolves the interface, so both work
                                // on the same object.
                                var lifecycle = new LfsLifecycle();
                                s.AddSingleton(lifecycle);
                                s.AddSingleton<ILfsLifecycle>(lifecycle);
                            }
                )
                .Build();

        }

        private X509Certificate2 GetCertificate(IConfiguration config)
        {
            var path = config["server:certPath"];
            var password = config["server:certPassword"];

            // Both keys are required, so an empty password is rejected even for a certificate file
            // that has none.
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(password))
            {
                throw new Exception("Server certificate path and password cannot be null nor empty.");
            }

            // might throw exception if not found etc...
            return new X509Certificate2(path, password);
        }

        private static void SendMessage(IConfiguration config, ILoggingForwarderManager loggingForwarderManager, string message)
        {
            // UTF-8 without a byte-order mark and with throwOnInvalid set, so characters that
            // cannot be encoded throw instead of being replaced.
            var encoding = new UTF8Encoding(false, true);

            using (var logEntry = new LogEntry(
                new BytesPayload("text/plain", encoding.GetBytes(message)),
                null))
            {
                // The "logging:apiKey" setting is used when present, otherwise the fixed key
                // "loggingforwarderservice"; the log entry is disposed right after the call
                // returns.
                loggingForwarderManager.TrySendImmediatelly(config["logging:apiKey"] ?? "loggingforwarderservice", logEntry, CancellationToken.None);
            }
        }
    }
}
