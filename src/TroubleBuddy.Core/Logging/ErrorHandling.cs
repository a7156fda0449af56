namespace TroubleBuddy.Core.Logging;

/// <summary>
/// Runs a tool's work and turns an exception into the tool's own error result.
/// </summary>
public static class ErrorHandling
{
    public static async Task<T> ExecuteWithHandlingAsync<T>(Func<Task<T>> action, Func<Exception, T> onError)
    {
        try
        {
            return await action().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return onError(ex);
        }
    }
}
