namespace TroubleBuddy.Core.Configuration;

/// <summary>
/// Where this process runs: test mode, a container or WSL, where Windows' own settings can't be changed.
/// </summary>
public sealed record AppEnvironment(bool IsTestMode, bool IsDocker, bool IsWSL);

public static class AppConfiguration
{
    public static AppEnvironment GetEnvironment()
    {
        // The same variable SerilogBootstrapper reads for the environment's name.
        var isTestMode = string.Equals(Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT"), "Test", StringComparison.OrdinalIgnoreCase);
        var isDocker = string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase)
            || File.Exists("/.dockerenv");
        var isWsl = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WSL_DISTRO_NAME"))
            || (File.Exists("/proc/version") && File.ReadAllText("/proc/version").Contains("microsoft", StringComparison.OrdinalIgnoreCase));
        return new AppEnvironment(isTestMode, isDocker, isWsl);
    }
}
