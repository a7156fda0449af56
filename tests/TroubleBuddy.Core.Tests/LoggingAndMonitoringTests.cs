using Microsoft.Extensions.Configuration;
using Sentry;
using Serilog;
using TroubleBuddy.Core.Logging;
using TroubleBuddy.Core.Monitoring;

namespace TroubleBuddy.Core.Tests;

[Collection(GlobalStateCollection.Name)]
public class LoggingAndMonitoringTests
{
    private static IConfiguration FileLogging(string path) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["Logging:File:Path"] = path })
        .Build();

    [Fact]
    public void Initialize_WritesAppStartingToTheConfiguredFile_AndIgnoresASecondCall()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using (GlobalStateCollection.Environment(("XDG_DATA_HOME", folder)))
        {
            SerilogBootstrapper.Initialize(FileLogging(Path.Combine(folder, "first", "log-.txt")), "TroubleBuddyTests");
            SerilogBootstrapper.Initialize(FileLogging(Path.Combine(folder, "second", "log-.txt")), "TroubleBuddyTests");
            Log.CloseAndFlush();
        }

        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(folder, "first"))));
        Assert.Contains("Application starting", log);
        Assert.Contains("called multiple times", log);
        Assert.False(Directory.Exists(Path.Combine(folder, "second")));
    }

    [Fact]
    public void CaptureExecutorError_TagsTheEventWithExecutorErrorTypeAndCategory()
    {
        var events = new List<SentryEvent>();
        using (SentrySdk.Init(options =>
        {
            options.Dsn = "http://key@127.0.0.1:9/1";
            options.SetBeforeSend((sentryEvent, _) =>
            {
                events.Add(sentryEvent);
                return null;
            });
        }))
        {
            SentryMonitoringService.CaptureExecutorError("DefragmentDisk", new InvalidOperationException("boom"), "Storage");
        }

        var captured = Assert.Single(events);
        Assert.Equal("DefragmentDisk", captured.Tags["executor"]);
        Assert.Equal("executor_failure", captured.Tags["error_type"]);
        Assert.Equal("Storage", captured.Tags["category"]);
    }
}
