namespace TroubleBuddy.Core.Agents;

/// <summary>
/// Represents a streaming update from the agent, which may include text responses,
/// function call notifications, or approval requests.
/// </summary>
public sealed record StreamingUpdate(
    StreamingUpdateType Type,
    string? Content = null,
    FunctionApprovalRequest? ApprovalRequest = null
);

/// <summary>
/// The kind of a streaming update.
/// </summary>
public enum StreamingUpdateType
{
    TextDelta,
    ToolCall,
    ToolResult,
    ApprovalRequired,
    Completed
}
