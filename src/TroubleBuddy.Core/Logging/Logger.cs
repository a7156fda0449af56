using Serilog;

namespace TroubleBuddy.Core.Logging;

/// <summary>
/// Writes errors of the tools through Serilog's global logger.
/// </summary>
public static class Logger
{
    public static void Error(string message) => Log.Error(message);

    public static void Error(string message, Exception exception) => Log.Error(exception, message);
}
