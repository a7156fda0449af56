namespace TroubleBuddy.Core.Agents;

/// <summary>
/// Represents a streaming update from the agent, which may include text responses,
/// function call notifications, or approval requests.
/// </summary>
public sealed record StreamingUpdate(
    StreamingUpdateType Type,
    string Content,
    FunctionApprovalRequest? ApprovalRequest = null
);
