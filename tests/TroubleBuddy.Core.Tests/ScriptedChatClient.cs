using System.Text.Json;
using Microsoft.Extensions.AI;

namespace TroubleBuddy.Core.Tests;

/// <summary>
/// The tests' model: answers each request with the next scripted message and keeps what each
/// request carried.
/// </summary>
internal sealed class ScriptedChatClient(params ChatMessage[] replies) : IChatClient
{
    private readonly Queue<ChatMessage> _replies = new(replies);

    public List<List<ChatMessage>> Requests { get; } = new();

    public ChatOptions? LastOptions { get; private set; }

    public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        Requests.Add(messages.ToList());
        LastOptions = options;
        return Task.FromResult(new ChatResponse(_replies.Dequeue()));
    }

    public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    public object? GetService(Type serviceType, object? serviceKey = null) => null;

    public void Dispose() { }

    /// <summary>A tool call as the OpenAI client hands it on: arguments as JsonElements.</summary>
    public static ChatMessage Call(string callId, string name, string argumentsJson = "{}") =>
        new(ChatRole.Assistant, [new FunctionCallContent(callId, name,
            JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(argumentsJson)!
                .ToDictionary(kv => kv.Key, kv => (object?)kv.Value))]);

    public static ChatMessage Text(string text) => new(ChatRole.Assistant, text);
}
