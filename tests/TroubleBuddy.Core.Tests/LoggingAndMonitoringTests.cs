/*
 * Runs in GlobalStateCollection because it replaces Serilog's global logger, starts the Sentry SDK
 * and sets XDG_DATA_HOME. It checks that SerilogBootstrapper keeps its first configuration, and
 * that the SentryMonitoringService helpers tag each event without leaking tags onto later ones.
 */
using Microsoft.Extensions.Configuration;
using Sentry;
using Serilog;
using TroubleBuddy.Core.Logging;
using TroubleBuddy.Core.Monitoring;

namespace TroubleBuddy.Core.Tests;

[Collection(GlobalStateCollection.Name)]
public class LoggingAndMonitoringTests
{
    /// <summary>
    /// A configuration holding only the file log path.
    /// </summary>
    private static IConfiguration FileLogging(string path) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["Logging:File:Path"] = path })
        .Build();

    [Fact]
    public void Initialize_WritesAppStartingToTheConfiguredFile_AndIgnoresASecondCall()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // On Unix, XDG_DATA_HOME redirects local app data, so anything written there lands in the
        // temporary folder.
        using (GlobalStateCollection.Environment(("XDG_DATA_HOME", folder)))
        {
            SerilogBootstrapper.Initialize(FileLogging(Path.Combine(folder, "first", "log-.txt")), "TroubleBuddyTests");
            // The second call must be ignored: it writes a "called multiple times" warning through
            // the first logger and never creates its own folder.
            SerilogBootstrapper.Initialize(FileLogging(Path.Combine(folder, "second", "log-.txt")), "TroubleBuddyTests");
            // Flushes the file sink so the log can be read.
            Log.CloseAndFlush();
        }

        // The written file's name differs from the configured log-.txt, so the test takes the
        // single file in the folder.
        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(folder, "first"))));
        Assert.Contains("Application starting", log);
        Assert.Contains("called multiple times", log);
        Assert.False(Directory.Exists(Path.Combine(folder, "second")));
    }

    [Fact]
    public void ErrorEvents_CarryTheirTags_AndLeaveLaterEventsUntagged()
    {
        var events = new List<SentryEvent>();
        using (SentrySdk.Init(options =>
        {
            options.Dsn = "http://key@127.0.0.1:9/1";
            // Returning null drops each event after it has been recorded, so nothing is sent.
            options.SetBeforeSend((sentryEvent, _) =>
            {
                events.Add(sentryEvent);
                return null;
            });
        }))
        {
            SentryMonitoringService.CaptureExecutorError("DefragmentDisk", new InvalidOperationException("boom"), "Storage",
                new() { ["tool_call_id"] = "c1" });
            SentryMonitoringService.CaptureWorkflowError("Repair", "no adapter");
            SentryMonitoringService.TrackElevationStatus(false, "ResetNetwork", true);
            SentryMonitoringService.TrackTimeout("CheckDisk", TimeSpan.FromSeconds(30));
            SentrySdk.CaptureMessage("later");
        }

        // The indexes assume that each of the four helper calls captures exactly one event, in
        // call order, with "later" as the fifth.
        var captured = events[0];
        Assert.Equal("DefragmentDisk", captured.Tags["executor"]);
        Assert.Equal("executor_failure", captured.Tags["error_type"]);
        Assert.Equal("Storage", captured.Tags["category"]);
        Assert.Equal("timeout", events[3].Tags["error_type"]);
        // Each of those events' tags, extras and level stay on that event alone.
        Assert.Empty(events[4].Tags);
        Assert.Empty(events[4].Extra);
        Assert.Equal(SentryLevel.Info, events[4].Level);
    }
}
