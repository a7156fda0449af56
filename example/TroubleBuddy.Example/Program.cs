// A console chat with the TroubleshootingAgent: it shows the agent's streamed updates and asks the
// user about each tool call that needs approval.
using Microsoft.Extensions.AI;
using Sentry;
using Serilog;
using TroubleBuddy.Core.Agents;
using TroubleBuddy.Core.Logging;
using TroubleBuddy.Stubs;

var configuration = SerilogBootstrapper.BuildConfiguration();
SerilogBootstrapper.Initialize(configuration);
var log = Log.Logger;

// Without a DSN Sentry stays off, and SentryMonitoringService's calls send nothing.
var sentryDsn = configuration["Sentry:Dsn"];
var sentry = string.IsNullOrWhiteSpace(sentryDsn) ? null : SentrySdk.Init(o => o.Dsn = sentryDsn);

var apiKey = configuration["OPENAI_API_KEY"] ?? configuration["OpenAI:ApiKey"];
TroubleshootingAgent agent;
if (!string.IsNullOrWhiteSpace(apiKey))
{
    var model = configuration["OpenAI:Model"];
    agent = string.IsNullOrWhiteSpace(model)
        ? new TroubleshootingAgent(apiKey)
        : new TroubleshootingAgent(apiKey, model);
    Console.WriteLine($"TroubleBuddy with OpenAI, model {(string.IsNullOrWhiteSpace(model) ? "(the agent's default)" : model)}.");
}
else
{
    agent = new TroubleshootingAgent(new StandInChatClient());
    Console.WriteLine("No OpenAI key set: TroubleBuddy with the stand-in model (name a tool, e.g. CheckElevation).");
}
Console.WriteLine("An empty line or 'exit' ends.");

var conversationId = Guid.NewGuid().ToString("N");
// The agent keeps pending approvals by this list instance, so the same list goes to every call.
var history = new List<ChatMessage>();
log.UserStartedConversation(conversationId);

while (true)
{
    Console.Write("> ");
    var line = Console.ReadLine();
    if (string.IsNullOrWhiteSpace(line) || line.Trim() == "exit")
        break;
    log.UserSentMessage(conversationId, line.Length);

    try
    {
        await ShowAsync(agent.ChatStreamAsync(history, line));

        // The stream stops at the first tool call that needs approval; the answers continue it,
        // and the model may ask for more.
        while (agent.HasPendingApprovals(history))
        {
            var answers = new List<FunctionApprovalResponse>();
            foreach (var request in agent.GetPendingApprovalRequests(history))
            {
                Console.WriteLine($"{request.FunctionName}: {request.FunctionDescription}");
                Console.WriteLine($"  Arguments: {request.ArgumentsSummary}");
                Console.Write("Approve? [y/N] ");
                var approved = Console.ReadLine()?.Trim().Equals("y", StringComparison.OrdinalIgnoreCase) == true;
                string? reason = null;
                if (approved)
                {
                    log.UserApprovedAction(request.FunctionName, conversationId);
                }
                else
                {
                    Console.Write("Reason (optional): ");
                    reason = Console.ReadLine();
                    reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
                    log.UserDeniedAction(request.FunctionName, conversationId, reason);
                }
                answers.Add(new FunctionApprovalResponse { CallId = request.CallId, IsApproved = approved, RejectionReason = reason });
            }
            await ShowAsync(agent.ContinueWithApprovalsAsync(history, answers));
        }
    }
    catch (Exception ex)
    {
        // A failed request (a wrong key, no network) ends this message, not the chat.
        Console.WriteLine($"Error: {ex.Message}");
        log.AgentRequestFailed(ex, conversationId);
    }
}

sentry?.Dispose();
SerilogBootstrapper.Shutdown();

static async Task ShowAsync(IAsyncEnumerable<StreamingUpdate> updates)
{
    await foreach (var update in updates)
    {
        switch (update.Type)
        {
            case StreamingUpdateType.TextDelta:
                Console.Write(update.Content);
                break;
            case StreamingUpdateType.ToolCall:
                Console.WriteLine($"[tool call] {update.Content}");
                break;
            case StreamingUpdateType.ToolResult:
                Console.WriteLine($"[tool result] {update.Content}");
                break;
            case StreamingUpdateType.Completed:
                Console.WriteLine();
                break;
        }
    }
}
