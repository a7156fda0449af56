/*
 * Sets up Serilog for the whole process and reports process start and shutdown through it.
 * Initialize fills in the application name and version, builds sinks from the "Logging"
 * configuration section (debug output, a rolling file, and Seq only when a URL is set), installs
 * it as the global Log.Logger and hooks process-wide exception events. AddSerilogLogging then
 * routes Microsoft.Extensions.Logging to that global logger, so it must run after Initialize.
 * Shutdown reports the elapsed run time and flushes pending events.
 */
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Context;
using Serilog.Events;

namespace TroubleBuddy.Core.Logging;

/// <summary>
/// Bootstraps Serilog for application-level logging.
/// Call SerilogBootstrapper.Initialize() early in Main() to capture all errors including startup.
/// </summary>
public static class SerilogBootstrapper
{
    /// <summary>
    /// Started when the class's static fields are initialized; Shutdown reports its elapsed time as
    /// the application's run time.
    /// </summary>
    private static readonly Stopwatch AppStopwatch = Stopwatch.StartNew();
    private static readonly object InitLock = new();
    private static bool _isInitialized = false;

    /// <summary>
    /// Application version used for log correlation.
    /// Set from the entry assembly's version during initialization.
    /// </summary>
    public static string ApplicationVersion { get; private set; } = "1.0.0";

    /// <summary>
    /// Application name used in log files.
    /// </summary>
    public static string ApplicationName { get; private set; } = "TroubleBuddy";

    /// <summary>
    /// Initializes Serilog for the entire application.
    /// MUST be called at the very start of Main() before any other logging occurs.
    /// </summary>
    public static LoggerConfiguration Initialize(
        IConfiguration configuration,
        string? applicationName = null)
    {
        // The lock and flag make only the first call configure the logger, even when calls race
        // from several threads.
        lock (InitLock)
        {
            if (_isInitialized)
            {
                Log.Warning("SerilogBootstrapper.Initialize called multiple times. Ignoring subsequent calls.");
                // Later calls get an empty configuration that no sink is attached to; the global
                // logger stays as the first call built it.
                return new LoggerConfiguration();
            }

            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            ApplicationVersion = assembly.GetName().Version?.ToString() ?? "1.0.0";
            // The name must be set before CreateLoggerConfiguration, because the log folder path
            // and the ApplicationName enricher both read it.
            ApplicationName = applicationName ?? assembly.GetName().Name ?? "TroubleBuddy";

            var loggerConfig = CreateLoggerConfiguration(configuration);
            Log.Logger = loggerConfig.CreateLogger();
            _isInitialized = true;

            // Set up global exception handlers before logging startup
            SetupGlobalExceptionHandling();

            Log.Logger.AppStarting(ApplicationVersion, Environment.MachineName);
            return loggerConfig;
        }
    }

    private static LoggerConfiguration CreateLoggerConfiguration(IConfiguration configuration)
    {
        var loggingSection = configuration.GetSection("Logging");

        var seqSection = loggingSection.GetSection("Seq");
        var fileSection = loggingSection.GetSection("File");

        // All default log paths sit under the per-user local application data folder, in a
        // subfolder named after ApplicationName.
        var appDataLogPath = GetAppDataLogPath();
        var seqBufferPath = Path.Combine(appDataLogPath, "seq-buffer", "troublebuddy-seq-buffer");
        var filePath = Path.Combine(appDataLogPath, "logs", "troublebuddy-.log");

        // The parent folders are created up front so the file and Seq buffer sinks have somewhere
        // to write.
        EnsureDirectoryExists(Path.GetDirectoryName(seqBufferPath)!);
        EnsureDirectoryExists(Path.GetDirectoryName(filePath)!);

        var loggerConfig = new LoggerConfiguration()
            .ReadFrom.Configuration(configuration)
            .Enrich.WithMachineName()
            .Enrich.WithThreadId()
            .Enrich.WithProcessId()
            .Enrich.WithProperty("ApplicationName", ApplicationName)
            .Enrich.WithProperty("ApplicationVersion", ApplicationVersion)
            .Enrich.WithProperty("Environment", Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production")
            .WriteTo.Debug(
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj} {Properties:j}{NewLine}{Exception}");

        // A "Logging:File:Path" setting replaces the default path under local application data.
        var logFilePath = fileSection["Path"] ?? filePath;
        var fileLevel = LogEventLevel.Verbose;
        var fileOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{ThreadId}] {SourceContext} - {Message:lj}{NewLine}{Exception}";
        var hasRetainedFileCountLimit = int.TryParse(fileSection["RetainedFileCountLimit"], out var retainedFileCountLimit);
        // A missing or non-integer "RetainedFileCountLimit" falls back to keeping 30 files.
        var retentionFileCount = hasRetainedFileCountLimit ? retainedFileCountLimit : 30;

        // Files roll daily and also when one reaches 50 MB; shared allows more than one process to
        // write to the same file.
        loggerConfig = loggerConfig.WriteTo.File(
            logFilePath,
            restrictedToMinimumLevel: fileLevel,
            outputTemplate: fileOutputTemplate,
            fileSizeLimitBytes: 50 * 1024 * 1024,
            rollingInterval: RollingInterval.Day,
            rollOnFileSizeLimit: true,
            shared: true,
            flushToDiskInterval: TimeSpan.FromSeconds(1),
            retainedFileCountLimit: retentionFileCount);

        var seqUrl = seqSection["Url"];
        // Seq is added only when a non-blank "Logging:Seq:Url" is configured, and it receives only
        // Information and above.
        if (!string.IsNullOrWhiteSpace(seqUrl))
        {
            var apiKey = seqSection["ApiKey"];
            loggerConfig = loggerConfig.WriteTo.Seq(
                seqUrl,
                restrictedToMinimumLevel: LogEventLevel.Information,
                batchPostingLimit: 1000,
                apiKey: apiKey,
                bufferBaseFilename: seqBufferPath,
                eventBodyLimitBytes: 256 * 1024,
                queueSizeLimit: 100000);
        }

        return loggerConfig;
    }

    private static void SetupGlobalExceptionHandling()
    {
        // Handle unhandled exceptions in async/await
        TaskScheduler.UnobservedTaskException += (sender, args) =>
        {
            Log.Error(args.Exception, "Unobserved task exception. Setting as observed to prevent crash.");
            // Marking the exception observed stops the runtime from escalating it after it has
            // been logged.
            args.SetObserved();
        };

        // Catch any other unhandled exceptions
        AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
        {
            if (args.ExceptionObject is Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception in AppDomain. IsTerminating: {IsTerminating}", args.IsTerminating);
                // The process may be about to end, so buffered events are flushed right away
                // rather than waiting for Shutdown.
                Log.CloseAndFlush();
            }
        };
    }

    /// <summary>
    /// Registers Serilog as the logging provider in the service collection.
    /// </summary>
    public static IServiceCollection AddSerilogLogging(this IServiceCollection services)
    {
        services.AddLogging(builder =>
        {
            builder.ClearProviders();
            // Passing false leaves disposal of the global logger to Shutdown instead of the
            // logging provider.
            builder.AddSerilog(Log.Logger, false);
        });

        return services;
    }

    /// <summary>
    /// Shuts down the Serilog logger and flushes all pending logs.
    /// </summary>
    public static void Shutdown()
    {
        Log.Logger.AppShuttingDown(AppStopwatch.Elapsed);
        // Logs the shutdown event before closing, since nothing can be written after
        // CloseAndFlush.
        Log.CloseAndFlush();
    }

    private static string GetAppDataLogPath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, ApplicationName);
    }

    private static void EnsureDirectoryExists(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Helper method to build the application configuration for console applications.
    /// </summary>
    public static IConfiguration BuildConfiguration(string? basePath = null)
    {
        var builder = new ConfigurationBuilder();

        if (!string.IsNullOrEmpty(basePath))
        {
            // Relative JSON file names below are resolved against this base path, which defaults
            // to the application's base directory.
            builder.SetBasePath(basePath);
        }
        else
        {
            builder.SetBasePath(AppDomain.CurrentDomain.BaseDirectory);
        }

        // Defaults to "Production", as the logging enricher does, when the variable is unset.
        var environment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production";

        // Sources added later override earlier ones, so environment variables win over
        // appsettings.{environment}.json, which wins over appsettings.json; both JSON files may be
        // absent.
        return builder
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
            .AddJsonFile($"appsettings.{environment}.json", optional: true, reloadOnChange: true)
            .AddEnvironmentVariables()
            .Build();
    }
}
