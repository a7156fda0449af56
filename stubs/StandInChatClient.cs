// Stands in for the OpenAI model when no API key is set, so the example runs without one.
// It is no language model: it matches tool names in the newest user message, calls that tool with
// the message's JSON object as arguments, and reports tool results back as plain text.
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace TroubleBuddy.Stubs;

public sealed class StandInChatClient : IChatClient
{
    private int _callCount;

    public Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var history = messages.ToList();
        var tools = options?.Tools?.OfType<AIFunction>().ToList() ?? [];

        // The newest messages are tool results: report each one under the name of its call.
        var results = history.AsEnumerable().Reverse()
            .TakeWhile(m => m.Role == ChatRole.Tool)
            .Reverse()
            .SelectMany(m => m.Contents.OfType<FunctionResultContent>())
            .ToList();
        if (results.Count > 0)
        {
            var calls = history.SelectMany(m => m.Contents.OfType<FunctionCallContent>()).ToList();
            var lines = results.Select(r =>
                $"{calls.LastOrDefault(c => c.CallId == r.CallId)?.Name ?? r.CallId}: {r.Result}");
            return Reply(new TextContent(string.Join(Environment.NewLine, lines)));
        }

        // The longest name wins, so a name that is part of a longer one doesn't take its place.
        var message = history.LastOrDefault(m => m.Role == ChatRole.User)?.Text ?? "";
        var tool = tools
            .Where(t => message.Contains(t.Name, StringComparison.OrdinalIgnoreCase))
            .MaxBy(t => t.Name.Length);
        if (tool is null)
        {
            return Reply(new TextContent(
                "I am a stand-in for the model. Name one of these tools: " + string.Join(", ", tools.Select(t => t.Name))));
        }

        // Arguments come as JsonElement values, as the OpenAI client parses the model's JSON.
        var start = message.IndexOf('{');
        var end = message.LastIndexOf('}');
        var arguments = start >= 0 && end > start
            ? JsonSerializer.Deserialize<Dictionary<string, object?>>(message[start..(end + 1)])!
            : new Dictionary<string, object?>();

        var callId = $"call_{Interlocked.Increment(ref _callCount)}";
        return Reply(new FunctionCallContent(callId, tool.Name, arguments));
    }

    private static Task<ChatResponse> Reply(AIContent content) =>
        Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, [content])));

    // The agent asks only for whole responses.
    public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default) => throw new NotSupportedException();

    public object? GetService(Type serviceType, object? serviceKey = null) => null;

    public void Dispose() { }
}
