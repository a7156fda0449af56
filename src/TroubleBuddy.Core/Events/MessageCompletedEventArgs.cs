using Microsoft.Extensions.AI;

namespace TroubleBuddy.Core.Events;

/// <summary>Fired when an LLM response (including all streaming updates) is fully complete.</summary>
public sealed class MessageCompletedEventArgs : EventArgs
{
    /// <summary>
    /// Raised once per reply, after the last streaming update has arrived.
    /// </summary>
    public MessageCompletedEventArgs(ChatMessage message) => Message = message;
    public ChatMessage Message { get; }
}
