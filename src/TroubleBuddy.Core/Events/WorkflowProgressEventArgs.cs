namespace TroubleBuddy.Core.Events;

/// <summary>Fired as workflow executors advance (analysis, supervisor turns, search, etc.).</summary>
public sealed class WorkflowProgressEventArgs : EventArgs
{
    /// <summary>
    /// Holds free text describing the step the workflow has just reached.
    /// </summary>
    public WorkflowProgressEventArgs(string message) => Message = message;
    public string Message { get; }
}
