using TroubleBuddy.Core.Agents;

namespace TroubleBuddy.Core.Events;

/// <summary>Fired when a user-approval-gated function is about to execute.</summary>
public sealed class ApprovalRequestedEventArgs : EventArgs
{
    /// <summary>
    /// Raised before a function that needs the user's approval runs, carrying the pending request.
    /// </summary>
    public ApprovalRequestedEventArgs(FunctionApprovalRequest request) => Request = request;
    public FunctionApprovalRequest Request { get; }
}
