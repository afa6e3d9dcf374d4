/*
 * Builds configuration, then runs the server until SIGTERM or Ctrl+C cancels the shared token
 * source.
 */
using System.Runtime.InteropServices;
using Evvovik.Hosting.Configuration;

namespace Evvovik.LoggingForwarderService;

public class Program
{
    public static void Main(string[] args)
    {
        var provider = new DefaultConfigurationProvider();
        var server = new Server(provider.Configuration, provider.Scheme, provider.Port);
        using (var source = new CancellationTokenSource())
        using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            // Setting Cancel stops the runtime from ending the process at once, so shutdown
            // follows from the cancelled token.
            context.Cancel = true;
            source.Cancel();
        }))
        {
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                source.Cancel();
            };
            server.Start(source);
        }
    }
}
