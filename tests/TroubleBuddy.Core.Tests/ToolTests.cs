/*
 * Calls TroubleshootingFunctions' static tools directly and parses the JSON string each returns.
 * Before a call, environment variables steer the tool: XDG_DATA_HOME points local app data at a
 * temp folder, PATH is prefixed with a folder of scripts that run under Windows command names, the
 * ping and DNS hosts point at this machine, and DOTNET_ENVIRONMENT selects test mode. Changing
 * those variables is why the class shares GlobalStateCollection.
 */
using System.Text.Json;
using TroubleBuddy.Core.Agents;

namespace TroubleBuddy.Core.Tests;

/// <summary>The tools that do their work on any system, not only on Windows.</summary>
[Collection(GlobalStateCollection.Name)]
public class ToolTests
{
    private static JsonElement Json(string result) => JsonDocument.Parse(result).RootElement;

    [Fact]
    public async Task ClearBrowserJunk_EmptiesCaches_AndRemovesCookiesOnlyWhenAsked()
    {
        // Builds a Chrome profile layout under a temporary folder, which the XDG_DATA_HOME
        // override makes the tool's local app data.
        var localAppData = Directory.CreateTempSubdirectory().FullName;
        var profile = Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default");
        var cache = Directory.CreateDirectory(Path.Combine(profile, "Cache")).FullName;
        // A 4096-byte file keeps the cache non-empty, so the cleaning has something to remove.
        File.WriteAllBytes(Path.Combine(cache, "data_0"), new byte[4096]);
        var cookies = Path.Combine(profile, "Cookies");
        File.WriteAllText(cookies, "session");

        using (GlobalStateCollection.Environment(("XDG_DATA_HOME", localAppData)))
        {
            var cacheOnly = Json(await TroubleshootingFunctions.ClearBrowserJunk());
            Assert.True(cacheOnly.GetProperty("success").GetBoolean());
            // The target label uses a backslash as the path separator even on this system.
            Assert.Contains("Chrome: Default\\Cache", cacheOnly.GetProperty("cleanedTargets").EnumerateArray().Select(t => t.GetString()));
            Assert.Empty(Directory.GetFileSystemEntries(cache));
            Assert.True(File.Exists(cookies));

            var withCookies = Json(await TroubleshootingFunctions.ClearBrowserJunk(clearCookies: true));
            Assert.True(withCookies.GetProperty("success").GetBoolean());
            // On the second run cleanedTargets comes back as JSON null rather than a list, while
            // the cookies file is gone.
            Assert.Equal(JsonValueKind.Null, withCookies.GetProperty("cleanedTargets").ValueKind);
            Assert.False(File.Exists(cookies));
        }
    }

    [Fact]
    public async Task DiagnoseNetwork_PointedAtThisMachine_ReportsAConnection()
    {
        // Both the ping target and the DNS test host point at this machine, so the test needs no
        // outside network.
        using (GlobalStateCollection.Environment(("TROUBLEBUDDY_PING_HOSTS", "127.0.0.1"), ("TROUBLEBUDDY_DNS_TEST_HOST", "localhost")))
        {
            var result = Json(await TroubleshootingFunctions.DiagnoseNetwork());

            Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
            // Each ping is reported under a key made of "ping_" and the host.
            Assert.StartsWith("SUCCESS", result.GetProperty("diagnostics").GetProperty("ping_127.0.0.1").GetString());
        }
    }

    [Fact]
    public async Task AnalyzeDiskSpace_ReportsThisMachinesRoot_AndRefusesAMissingDrive()
    {
        var result = Json(await TroubleshootingFunctions.AnalyzeDiskSpace("/")).GetProperty("result");

        Assert.Equal("/", result.GetProperty("DriveLetter").GetString());
        // Free bytes are divided by 1024³, so 53687091200 bytes gives 50.0 GB; the 0.5 GB
        // tolerance allows for free space changing between the two reads.
        var freeGb = new DriveInfo("/").AvailableFreeSpace / (1024.0 * 1024 * 1024);
        Assert.Equal(freeGb, result.GetProperty("FreeSpaceGb").GetDouble(), 0.5);
        Assert.InRange(result.GetProperty("UsedPercentage").GetDouble(), 0, 100);

        Assert.False(Json(await TroubleshootingFunctions.AnalyzeDiskSpace("/no/such/drive")).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task ChangeResolution_InTestMode_ChangesNothing()
    {
        using (GlobalStateCollection.Environment(("DOTNET_ENVIRONMENT", "Test")))
        {
            // DOTNET_ENVIRONMENT=Test makes AppConfiguration report test mode, and the tool then
            // declines without touching the display.
            var result = Json(await TroubleshootingFunctions.ChangeResolution("DISPLAY0", 1920, 1080, 60));

            Assert.False(result.GetProperty("success").GetBoolean());
            Assert.True(result.GetProperty("isTestMode").GetBoolean());
        }
    }

    [Fact]
    public async Task ToolsRefuseWhatTheyCannotActOn()
    {
        // int.MaxValue is used as a process id that no running process is expected to have.
        var noProcess = Json(await TroubleshootingFunctions.EndProcess(int.MaxValue));
        var noNames = Json(await TroubleshootingFunctions.DisableStartupPrograms(Array.Empty<string>()));
        var blankSearch = Json(await TroubleshootingFunctions.SearchInstallableSoftware("  "));
        var unknownApp = Json(await TroubleshootingFunctions.InstallSoftware("NoSuchApp"));
        // stubs/bin/shutdown answers as Windows does when no restart is pending.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "bin"));
        JsonElement noRestart;
        // Putting the folder first on PATH makes its shutdown command win over any system one.
        using (GlobalStateCollection.Environment(("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"))))
            noRestart = Json(await TroubleshootingFunctions.AbortRestart());

        Assert.All(new[] { noProcess, noNames, blankSearch, unknownApp, noRestart }, r => Assert.False(r.GetProperty("success").GetBoolean()));
        Assert.Equal("No startup program names provided.", noNames.GetProperty("message").GetString());
        Assert.Contains("SearchInstallableSoftware", unknownApp.GetProperty("message").GetString());
        Assert.Contains("no shutdown was in progress", noRestart.GetProperty("message").GetString());
    }

    [Fact]
    public async Task ResetNetwork_ReportsSuccessOnlyForTheStepsThatRan()
    {
        // ipconfig writes a long report, as on a machine with many adapters; netsh is refused, as
        // it is without elevation.
        var bin = Directory.CreateTempSubdirectory().FullName;
        foreach (var (name, body) in new[]
        {
            ("ipconfig", "for i in $(seq 3000); do echo \"Ethernet adapter Ethernet $i: Media State . . . : Media disconnected\"; done"),
            ("netsh", "echo 'The requested operation requires elevation.' >&2; exit 1")
        })
        {
            File.WriteAllText(Path.Combine(bin, name), $"#!/usr/bin/env bash\n{body}\n");
            // Marks the script as executable for its owner so it can be launched by name.
            File.SetUnixFileMode(Path.Combine(bin, name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        JsonElement full, unknown;
        using (GlobalStateCollection.Environment(("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"))))
        {
            full = Json(await TroubleshootingFunctions.ResetNetwork("full").WaitAsync(TimeSpan.FromSeconds(30)));
            unknown = Json(await TroubleshootingFunctions.ResetNetwork("sideways"));
        }

        // In full mode the ipconfig steps succeed and netsh fails, so "IP address renewed" is the
        // only action, and netsh's stderr text becomes the first error.
        Assert.False(full.GetProperty("success").GetBoolean());
        Assert.Equal(["IP address renewed"], full.GetProperty("actions").EnumerateArray().Select(a => a.GetString()));
        Assert.Contains("requires elevation", full.GetProperty("errors")[0].GetString());
        Assert.False(unknown.GetProperty("success").GetBoolean());
        Assert.Empty(unknown.GetProperty("actions").EnumerateArray());
        // An unknown mode is refused before any step runs.
        Assert.StartsWith("Invalid mode", unknown.GetProperty("message").GetString());
    }

    [Fact]
    public async Task ListAvailableSoftware_AnswersFromTheCatalog()
    {
        var browsers = Json(await TroubleshootingFunctions.ListAvailableSoftware("Browsers"));
        Assert.True(browsers.GetProperty("success").GetBoolean());
        Assert.Contains("Google.Chrome", browsers.GetProperty("packages").EnumerateArray().Select(p => p.GetProperty("WingetId").GetString()));

        // An unknown category fails but lists the valid categories, including "Browsers".
        var unknown = Json(await TroubleshootingFunctions.ListAvailableSoftware("Toasters"));
        Assert.False(unknown.GetProperty("success").GetBoolean());
        Assert.Contains("Browsers", unknown.GetProperty("availableCategories").EnumerateArray().Select(c => c.GetString()));
    }
}
