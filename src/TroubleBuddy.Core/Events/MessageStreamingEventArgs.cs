using Microsoft.Extensions.AI;

namespace TroubleBuddy.Core.Events;

/// <summary>Fired for each streaming update during an LLM response.</summary>
public sealed class MessageStreamingEventArgs : EventArgs
{
    /// <summary>
    /// Raised once per streamed update, each carrying the message as it stands at that moment.
    /// </summary>
    public MessageStreamingEventArgs(ChatMessage message) => Message = message;
    public ChatMessage Message { get; }
}
