/*
 * Tests drive TroubleshootingAgent through a ScriptedChatClient, which answers each model request
 * with the next queued message and records what that request carried. A test therefore scripts
 * exactly as many replies as it expects requests, since one request too many finds the queue empty
 * and Dequeue throws. The history list passed in is filled by the agent and read back afterwards.
 * Pending approvals are tied to that list instance, so the approval tests must pass the same list
 * to ContinueWithApprovalsAsync. The tests cover streaming order, the approval flow and how
 * unknown tools and missing arguments are answered.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.AI;
using TroubleBuddy.Core.Agents;
using static TroubleBuddy.Core.Tests.ScriptedChatClient;

namespace TroubleBuddy.Core.Tests;

public class AgentTests
{
    /// <summary>
    /// Drains the stream to its end, so the whole run, tool calls included, has finished before any
    /// assertion indexes the updates in the order they were yielded.
    /// </summary>
    private static async Task<List<StreamingUpdate>> Collect(IAsyncEnumerable<StreamingUpdate> updates)
    {
        var list = new List<StreamingUpdate>();
        await foreach (var update in updates) list.Add(update);
        return list;
    }

    /// <summary>
    /// A real process that lives for 60 seconds gives EndProcess a live id, and HasExited then
    /// shows whether the tool actually ran; this needs a sleep executable on PATH.
    /// </summary>
    private static Process StartSleep() => Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;

    /// <summary>
    /// Single throws when there is no result or more than one, so this also checks that each call
    /// id is answered exactly once.
    /// </summary>
    private static FunctionResultContent ResultFor(IEnumerable<ChatMessage> history, string callId) =>
        history.Where(m => m.Role == ChatRole.Tool).SelectMany(m => m.Contents).OfType<FunctionResultContent>().Single(r => r.CallId == callId);

    [Fact]
    public async Task Chat_RunsAToolWithoutApproval_ThenStreamsTheReply()
    {
        // At 52 characters, this reply needs at least three text deltas under the 20-character
        // limit checked below.
        var reply = "Your account has limited permissions, which is fine.";
        var client = new ScriptedChatClient(Call("c1", "CheckElevation"), Text(reply));
        var agent = new TroubleshootingAgent(client);
        var history = new List<ChatMessage>();

        var updates = await Collect(agent.ChatStreamAsync(history, "Am I an admin?"));

        Assert.Equal(StreamingUpdateType.ToolCall, updates[0].Type);
        Assert.Equal("CheckElevation", updates[0].Content);
        Assert.Equal(StreamingUpdateType.ToolResult, updates[1].Type);
        Assert.True(JsonDocument.Parse(updates[1].Content!).RootElement.TryGetProperty("isElevated", out _));
        // Skip(2) drops the tool call and its result, and SkipLast(1) drops the Completed marker,
        // leaving only the text deltas.
        var deltas = updates.Skip(2).SkipLast(1).ToList();
        Assert.All(deltas, d => Assert.True(d.Type == StreamingUpdateType.TextDelta && d.Content!.Length <= 20));
        Assert.Equal(reply, string.Concat(deltas.Select(d => d.Content)));
        Assert.Equal(StreamingUpdateType.Completed, updates[^1].Type);

        // The agent puts its system prompt at the head of the caller's empty history.
        Assert.Equal(ChatRole.System, history[0].Role);
        // The streamed result and the one stored in history under c1 are the same text.
        Assert.Equal(updates[1].Content, ResultFor(history, "c1").Result?.ToString());
        // The second request carried the tool's result back to the model.
        Assert.Contains(client.Requests[1], m => m.Role == ChatRole.Tool);

        // ChatAsync runs on a fresh agent with a one-reply script and returns the reply as a whole
        // string rather than as deltas.
        var text = await new TroubleshootingAgent(new ScriptedChatClient(Text(reply))).ChatAsync(new List<ChatMessage>(), "hi");
        Assert.Equal(reply, text);
    }

    [Fact]
    public async Task Approval_Approved_RunsTheToolOnlyForTheSameHistory()
    {
        using var sleeper = StartSleep();
        var client = new ScriptedChatClient(Call("c1", "EndProcess", $"{{\"processId\": {sleeper.Id}}}"), Text("Ended it."));
        var agent = new TroubleshootingAgent(client);
        var history = new List<ChatMessage>();

        var updates = await Collect(agent.ChatStreamAsync(history, "End the sleeper"));

        // The constructor's default approval config holds EndProcess back, so the stream stops at
        // this single update and yields no Completed.
        var approval = Assert.Single(updates);
        Assert.Equal(StreamingUpdateType.ApprovalRequired, approval.Type);
        Assert.Contains("processId", approval.ApprovalRequest!.ArgumentsSummary);
        Assert.True(agent.HasPendingApprovals(history));
        Assert.Equal("c1", Assert.Single(agent.GetPendingApprovalRequests(history)).CallId);
        Assert.False(sleeper.HasExited);

        // An equal copy of the history is another list instance: nothing is pending for it.
        var copy = await Collect(agent.ContinueWithApprovalsAsync(new List<ChatMessage>(history),
            [new FunctionApprovalResponse { CallId = "c1", IsApproved = true }]));
        Assert.Equal("No pending approvals found.", Assert.Single(copy).Content);
        Assert.False(sleeper.HasExited);

        // The unknown call id is passed over, while c1 runs.
        var continued = await Collect(agent.ContinueWithApprovalsAsync(history,
        [
            new FunctionApprovalResponse { CallId = "not-pending", IsApproved = true },
            new FunctionApprovalResponse { CallId = "c1", IsApproved = true }
        ]));

        Assert.True(sleeper.WaitForExit(5000));
        Assert.Equal("Executing approved: EndProcess", continued[0].Content);
        Assert.True(JsonDocument.Parse(ResultFor(history, "c1").Result!.ToString()!).RootElement.GetProperty("success").GetBoolean());
        Assert.Equal("Ended it.", string.Concat(continued.Where(u => u.Type == StreamingUpdateType.TextDelta).Select(u => u.Content)));
        Assert.False(agent.HasPendingApprovals(history));
        // The model was asked only twice, so neither the copy attempt nor the unknown id sent a
        // request.
        Assert.Equal(2, client.Requests.Count);
    }

    [Fact]
    public async Task Approval_Rejected_GivesTheModelTheRejectionUnderTheCallId()
    {
        using var sleeper = StartSleep();
        // Two calls in one reply; the user decides only the first.
        var client = new ScriptedChatClient(
            new ChatMessage(ChatRole.Assistant, [.. Call("c1", "EndProcess", $"{{\"processId\": {sleeper.Id}}}").Contents, .. Call("c2", "EndProcess", $"{{\"processId\": {sleeper.Id}}}").Contents]),
            Text("Left it running."));
        var agent = new TroubleshootingAgent(client);
        var history = new List<ChatMessage>();
        await Collect(agent.ChatStreamAsync(history, "End the sleeper"));

        var continued = await Collect(agent.ContinueWithApprovalsAsync(history,
            [new FunctionApprovalResponse { CallId = "c1", IsApproved = false, RejectionReason = "still need it" }]));

        Assert.Equal("Rejected: EndProcess", continued[0].Content);
        // Reads the result from the second request, which is what the model was actually sent.
        var rejection = JsonDocument.Parse(ResultFor(client.Requests[1], "c1").Result!.ToString()!).RootElement;
        Assert.True(rejection.GetProperty("rejected").GetBoolean());
        Assert.Contains("still need it", rejection.GetProperty("message").GetString());
        // The undecided call is answered as rejected, so the request pairs every call with a result.
        Assert.Equal("Rejected: EndProcess", continued[1].Content);
        Assert.Contains("rejected", ResultFor(client.Requests[1], "c2").Result!.ToString());
        Assert.False(sleeper.HasExited);
        // Disposing the Process object does not end the process, and the rejected calls left it
        // running.
        sleeper.Kill();
    }

    [Fact]
    public async Task Dispatch_AnswersUnknownToolsMissingArgumentsAndOptionalOnes()
    {
        var client = new ScriptedChatClient(
            Call("c1", "NoSuchTool"),
            Call("c2", "EndProcess"),
            Call("c3", "ListPrinters"),
            Text("done"));
        // With FunctionApprovalConfig.None, EndProcess runs without asking; each scripted call is
        // answered in turn before the final text.
        var agent = new TroubleshootingAgent(client, FunctionApprovalConfig.None);

        var results = (await Collect(agent.ChatStreamAsync(new List<ChatMessage>(), "go")))
            .Where(u => u.Type == StreamingUpdateType.ToolResult)
            .Select(u => JsonDocument.Parse(u.Content!).RootElement)
            .ToList();

        Assert.Equal("Unknown tool: NoSuchTool", results[0].GetProperty("error").GetString());
        // c2 calls EndProcess with no arguments at all.
        Assert.Equal("Missing required argument: processId", results[1].GetProperty("error").GetString());
        // Without printerName the call reaches ListPrinters, which answers for itself.
        Assert.True(results[2].TryGetProperty("success", out _));
        // The options the agent sends on its last request offer ListConnectedDevices among the
        // tools.
        Assert.Contains(client.LastOptions!.Tools!, t => t.Name == "ListConnectedDevices");
    }
}
