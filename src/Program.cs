/*
 * Builds and runs a generic host that can run as a Windows service. Configuration is rebuilt from
 * appsettings files, environment variables, the command line and an optional settings file named
 * by the first argument. Serilog is set up from that configuration and enriched with exception
 * details, log context and machine name. When enabled, it also sends Information and higher events
 * to a Grafana Loki endpoint with labels and credentials from the same configuration. Worker is
 * the only hosted service registered, so its polling loop is all the host runs.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using Serilog.Exceptions;
using Serilog.Sinks.Grafana.Loki;

namespace JobManager
{
    public class Program
    {
        /// <summary>
        /// Run blocks until the host stops, whether by console shutdown or a service stop.
        /// </summary>
        public static void Main(string[] args) => CreateHostBuilder(args).Build().Run();
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((hostingContext, configuration) =>
                {
                    var env = hostingContext.HostingEnvironment;
                    // Removes the sources added by CreateDefaultBuilder, so only the sources
                    // listed below apply. Each later source overrides the ones before it.
                    // appsettings.json must exist (optional false), while the environment file may
                    // be missing; both reload when changed.
                    configuration.Sources.Clear();

                    configuration
                        .SetBasePath(env.ContentRootPath)
                        .AddJsonFile("appsettings.json", false, true)
                        .AddJsonFile($"appsettings.{env.EnvironmentName}.json", true, true)
                        .AddEnvironmentVariables()
                        .AddCommandLine(args);

                    // Support custom settings file via command line (Windows Service compatible)
                    if (args != null && args.Length > 0 && File.Exists(Path.Combine(env.ContentRootPath, args[0])))
                    {
                        // Added last, so its values override the environment variables and the
                        // command line. A relative path is taken from the content root, where it is
                        // loaded from. If the first argument is not an existing file, it is ignored here.
                        configuration.AddJsonFile(args[0], optional: false, reloadOnChange: true);
                    }
                })
                .UseSerilog((HostBuilderContext context, IServiceProvider services, LoggerConfiguration configuration) =>
                {
                    // Levels and sinks come from the Serilog section of the merged configuration,
                    // and any sinks or enrichers registered in the service container are added
                    // too, before the Loki sink below.
                    configuration.ReadFrom.Configuration(context.Configuration)
                                .ReadFrom.Services(services)
                                .Enrich.WithExceptionDetails()
                                .Enrich.FromLogContext()
                                .Enrich.WithMachineName();

                    // Manual Loki configuration
                    bool enableLoki = context.Configuration.GetValue<bool>("Serilog:EnableLoki", false);
                    // A missing key reads as false, so Loki is only used when it is explicitly
                    // switched on.
                    if (enableLoki)
                    {
                        string? lokiUrl = context.Configuration["Serilog:LokiUrl"];
                        // Only a missing key falls back to a local default address; an empty
                        // string is passed on unchanged.
                        if (lokiUrl == null)
                        {
                            lokiUrl = "http://localhost:3100";
                        }

                        // Default labels first
                        var labels = new List<LokiLabel>
                        {
                            new LokiLabel { Key = "app", Value = "JobManager" },
                            new LokiLabel { Key = "machine_name", Value = Environment.MachineName }
                        };

                        // Add configured labels
                        var lokiLabelsSection = context.Configuration.GetSection("Serilog:LokiLabels");
                        // Each child of LokiLabels adds one label, its key and value taken from
                        // the child, after the two defaults. For example, a section holding env
                        // and site gives four labels in all.
                        foreach (var labelSection in lokiLabelsSection.GetChildren())
                        {
                            labels.Add(new LokiLabel { Key = labelSection.Key, Value = labelSection.Value });
                        }

                        // Get credentials
                        string lokiLogin = context.Configuration["Serilog:LokiCredentials:Login"] ?? string.Empty;
                        // Missing login or password become empty strings, so a credentials object
                        // is always passed to the sink.
                        string lokiPassword = context.Configuration["Serilog:LokiCredentials:Password"] ?? string.Empty;

                        // The Information floor applies to this sink alone. The Debug message
                        // Worker logs during task cleanup is never sent to Loki, even when the
                        // global minimum level is lower.
                        configuration.WriteTo.GrafanaLoki(
                            lokiUrl,
                            labels,
                            credentials: new LokiCredentials
                            {
                                Login = lokiLogin,
                                Password = lokiPassword
                            },
                            restrictedToMinimumLevel: LogEventLevel.Information
                        );
                    }
                })
                .ConfigureServices((hostContext, services) =>
                {
                    // The host starts Worker and calls its ExecuteAsync once; ending that method
                    // does not stop the host.
                    services.AddHostedService<Worker>();
                })
                .UseWindowsService();
        }
    }
}
