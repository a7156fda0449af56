using TroubleBuddy.Models.Common;

namespace TroubleBuddy.Models.Workflows;

/// <summary>
/// Returned by the <c>PersistenceStep</c> so the caller (API endpoint) knows
/// whether to show “✅ all good” or “❌ something failed”.
/// </summary>
public sealed record WorkflowResult(
    bool Success,
    string Message,
    ProblemCategory Category,
    object? Payload)
{
    /// <summary>
    /// <c>true</c> when the sub‑workflow finished without an unhandled exception.
    /// </summary>
    public bool Success { get; init; } = Success;

    /// <summary>
    /// Non-nullable and required even when Success is true; it carries the text the caller shows
    /// next to the outcome.
    /// </summary>
    public string Message { get; init; } = Message;

    /// <summary>
    /// Category that was processed—echoed back so the UI can display
    /// something like “Disk check completed successfully”.
    /// </summary>
    public ProblemCategory Category { get; init; } = Category;

    /// <summary>
    /// Optional payload that the client can render (e.g. disk stats,
    /// driver check results, software install report).
    /// </summary>
    public object? Payload { get; init; } = Payload;
}
