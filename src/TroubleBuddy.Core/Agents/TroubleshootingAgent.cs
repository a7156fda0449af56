/*
 * Runs a Windows troubleshooting chat over an IChatClient and lets the model call local
 * troubleshooting functions, pausing for user approval on selected ones. ChatStreamAsync appends
 * the user turn and a system prompt, then ProcessConversationAsync loops: it requests a reply,
 * appends it, runs calls that need no approval through ExecuteToolAsync, feeds their results back
 * and repeats until the model answers in text or a call needs approval. A pause stores the pending
 * calls in _pendingApprovals, keyed by the caller's history list. ContinueWithApprovalsAsync must
 * then be called with that same list instance to execute or reject them and resume the loop. The
 * caller owns the history list and this class changes it in place.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using OpenAI;
using TroubleBuddy.Models.Common;
using TroubleBuddy.Core.Events;
using TroubleBuddy.Core.Monitoring;

namespace TroubleBuddy.Core.Agents;

/// <summary>
/// Main troubleshooting agent that uses OpenAI with function calling
/// </summary>
public sealed class TroubleshootingAgent
{
    /// <summary>
    /// Either an OpenAI-backed adapter or a caller-supplied client; it only returns the model's
    /// messages, and any FunctionCallContent in them is executed by this class rather than by the
    /// client.
    /// </summary>
    private readonly IChatClient _chatClient;
    /// <summary>
    /// Built once per instance by BuildTools and shared with _chatOptions and _toolsByName, so all
    /// three see the same tool set.
    /// </summary>
    private readonly IList<AITool> _tools;
    private readonly ChatOptions _chatOptions;
    /// <summary>
    /// Decides per function name whether a call runs immediately or waits for the user; falls back
    /// to FunctionApprovalConfig.Default when the constructor gets null.
    /// </summary>
    private readonly FunctionApprovalConfig _approvalConfig;
    /// <summary>
    /// Case-insensitive name-to-function index used only to look up descriptions for approval
    /// requests.
    /// </summary>
    private readonly Dictionary<string, AIFunction> _toolsByName;
    /// <summary>
    /// Keyed by the List instance itself; List&lt;T&gt; compares by reference, so only the exact
    /// object passed to ChatStreamAsync finds its entry, and a copy with equal messages does not.
    /// An entry exists only between a pause in ProcessConversationAsync and the next
    /// ContinueWithApprovalsAsync.
    /// </summary>
    private readonly Dictionary<List<ChatMessage>, PendingApprovalState> _pendingApprovals = new();

    /// <summary>
    /// Internal state for pending approval operations
    /// </summary>
    private sealed class PendingApprovalState
    {
        /// <summary>
        /// Calls awaiting a decision, keyed by CallId; ContinueWithApprovalsAsync removes each one
        /// as it is decided and rejects whatever is left.
        /// </summary>
        public Dictionary<string, FunctionCallContent> PendingToolCalls { get; } = new();
        /// <summary>
        /// Requests in the order the model issued the calls, returned as-is by
        /// GetPendingApprovalRequests.
        /// </summary>
        public List<FunctionApprovalRequest> ApprovalRequests { get; } = new();
    }

    /// <summary>
    /// Inserted as the first message by EnsureSystemPrompt, so changing this text affects only
    /// histories that do not already start with a system message.
    /// </summary>
    private const string SystemPrompt = """
        You are TroubleBuddy, a friendly and knowledgeable Windows troubleshooting assistant.

        Your role:
        - Help users diagnose and fix Windows problems
        - Use the available tools to gather information and perform actions
        - Explain what you're doing and why in a clear, helpful manner
        - Always confirm before making system changes that could be disruptive
        - If you're unsure about something, ask for clarification

        Categories you can help with:
        - Display/Monitor issues (resolution, multiple monitors, graphics)
        - Network problems (connectivity, DNS, Wi-Fi)
        - Performance issues (slow system, high CPU/memory usage)
        - Security concerns (antivirus, malware, Windows Defender)
        - Storage problems (disk space, cleanup, defrag)
        - Audio issues (sound not working, volume, devices)
        - Software management (install, uninstall, updates, repairs)

        Guidelines:
        - Be concise but thorough
        - Use tools to gather information before suggesting solutions
        - Explain technical concepts in simple terms
        - Prioritize non-destructive actions first
        - Warn users about actions that require admin privileges or system restart
        """;

    /// <summary>
    /// Initializes a new instance of the TroubleshootingAgent
    /// </summary>
    /// <param name="apiKey">OpenAI API key</param>
    /// <param name="model">OpenAI model to use (default: gpt-4o-mini)</param>
    /// <param name="approvalConfig">Configuration for which functions require user approval</param>
    public TroubleshootingAgent(string apiKey, string model = "gpt-4o-mini", FunctionApprovalConfig? approvalConfig = null)
    {
        // Adapts the OpenAI chat client for the given model to the IChatClient abstraction used by
        // the rest of this class.
        _chatClient = new OpenAIClient(apiKey).GetChatClient(model).AsIChatClient();
        _tools = BuildTools();
        _toolsByName = BuildToolsDictionary(_tools);
        _approvalConfig = approvalConfig ?? FunctionApprovalConfig.Default;

        // Tools are advertised to the model on every request through these options; the model's
        // choice of calls comes back in the response and is handled in ProcessConversationAsync.
        _chatOptions = new ChatOptions
        {
            Tools = _tools
        };
    }

    /// <summary>
    /// Initializes a new instance of the TroubleshootingAgent with a custom chat client
    /// </summary>
    /// <param name="chatClient">Custom chat client</param>
    /// <param name="approvalConfig">Configuration for which functions require user approval</param>
    public TroubleshootingAgent(IChatClient chatClient, FunctionApprovalConfig? approvalConfig = null)
    {
        // Same setup as the other constructor, except the client is supplied, which lets a
        // different or fake client stand in for the OpenAI one.
        _chatClient = chatClient ?? throw new ArgumentNullException(nameof(chatClient));
        _tools = BuildTools();
        _toolsByName = BuildToolsDictionary(_tools);
        _approvalConfig = approvalConfig ?? FunctionApprovalConfig.Default;

        _chatOptions = new ChatOptions
        {
            Tools = _tools
        };
    }

    /// <summary>
    /// Gets the current approval configuration
    /// </summary>
    public FunctionApprovalConfig ApprovalConfig => _approvalConfig;

    /// <summary>
    /// Event raised when a tool is invoked
    /// </summary>
    public event EventHandler<WorkflowProgressEventArgs>? ToolInvoked;

    // =====================================================
    // STREAMING APIs
    // =====================================================

    /// <summary>
    /// Sends a user message and streams the AI response with function calling support.
    /// </summary>
    /// <param name="conversationHistory">The current conversation history (will be updated)</param>
    /// <param name="userMessage">The user's message</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Stream of response updates</returns>
    public async IAsyncEnumerable<StreamingUpdate> ChatStreamAsync(
        List<ChatMessage> conversationHistory,
        string userMessage,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Add user message
        conversationHistory.Add(new ChatMessage(ChatRole.User, userMessage));

        // Ensure system prompt is added
        EnsureSystemPrompt(conversationHistory);

        // Each pass of this loop relays one update as soon as ProcessConversationAsync produces
        // it, so tool calls and approval requests reach the caller before the turn ends.
        await foreach (var update in ProcessConversationAsync(conversationHistory, cancellationToken))
        {
            // When this enumeration ends because of an approval pause, the history already holds
            // the user turn, the assistant's call message and results of any calls that needed no
            // approval.
            yield return update;
        }
    }

    /// <summary>
    /// Continues a conversation after user has provided approval decisions.
    /// </summary>
    /// <param name="conversationHistory">The conversation history</param>
    /// <param name="approvalResponses">User's approval decisions</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Stream of response updates</returns>
    public async IAsyncEnumerable<StreamingUpdate> ContinueWithApprovalsAsync(
        List<ChatMessage> conversationHistory,
        IEnumerable<FunctionApprovalResponse> approvalResponses,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Without a stored pause for this exact list there is nothing to resume, so the model is
        // not contacted and a single Completed update explains why.
        if (!_pendingApprovals.TryGetValue(conversationHistory, out var state))
        {
            // Reported as Completed rather than as an error, so a caller that loops until
            // Completed stops here too.
            yield return new StreamingUpdate(StreamingUpdateType.Completed, "No pending approvals found.");
            yield break;
        }

        // Responses are handled in the order the caller gives them, so tool result messages are
        // appended in that order, not necessarily in the model's call order.
        foreach (var response in approvalResponses)
        {
            // Responses whose CallId is not pending are skipped silently, so duplicate or stale
            // decisions have no effect. A pending call that gets no response at all is answered
            // as rejected after this loop.
            if (!state.PendingToolCalls.TryGetValue(response.CallId, out var pendingCall))
                continue;

            // An approved call runs now and takes the same path as an immediate call in
            // ProcessConversationAsync: progress update, ToolInvoked event, execution, result
            // update, then the result appended to history.
            if (response.IsApproved)
            {
                // Execute the approved function
                yield return new StreamingUpdate(StreamingUpdateType.ToolCall, $"Executing approved: {pendingCall.Name}");
                // Event handlers run synchronously here, before the tool starts.
                OnToolInvoked(pendingCall.Name);

                // ExecuteToolAsync does not throw for tool failures; it returns an error JSON
                // string, which is still recorded as this call's result.
                var result = await ExecuteToolAsync(pendingCall, cancellationToken).ConfigureAwait(false);

                // The caller sees the raw JSON result string that is also given to the model.
                yield return new StreamingUpdate(StreamingUpdateType.ToolResult, result);

                // Add tool result to conversation
                conversationHistory.Add(new ChatMessage(ChatRole.Tool,
                    new[] { new FunctionResultContent(pendingCall.CallId, result) }));
            }
            else
            {
                // Generate rejection result to M.E.AI
                var rejectionMessage = $"Function call was rejected by user. Reason: {response.RejectionReason ?? "User declined to approve this action."}";
                // A rejection still needs a tool result with the call's id; the model receives a
                // JSON object with rejected set to true and the reason, e.g. the default text when
                // RejectionReason is null.
                conversationHistory.Add(new ChatMessage(ChatRole.Tool,
                    new[] { new FunctionResultContent(pendingCall.CallId, JsonSerializer.Serialize(new { rejected = true, message = rejectionMessage })) }));

                // Only the function name is reported to the caller here, while the model gets the
                // full rejection JSON.
                yield return new StreamingUpdate(StreamingUpdateType.ToolResult, $"Rejected: {pendingCall.Name}");
            }

            // Remove from pending calls
            state.PendingToolCalls.Remove(response.CallId);
        }

        // A call left without a decision was not approved: it gets a rejection result too, since
        // the model's next request must pair every call with a result.
        foreach (var unanswered in state.PendingToolCalls.Values)
        {
            // Uses the same rejection JSON shape as an explicit rejection, with a fixed reason so
            // the model can tell that no decision arrived.
            conversationHistory.Add(new ChatMessage(ChatRole.Tool,
                new[] { new FunctionResultContent(unanswered.CallId, JsonSerializer.Serialize(new { rejected = true, message = "Function call was rejected by user. Reason: No approval decision was given." })) }));

            // Reported to the caller like any other rejection, after the explicitly answered
            // calls.
            yield return new StreamingUpdate(StreamingUpdateType.ToolResult, $"Rejected: {unanswered.Name}");
        }

        // Clear pending approvals state
        _pendingApprovals.Remove(conversationHistory);

        // Continue processing the conversation
        await foreach (var update in ProcessConversationAsync(conversationHistory, cancellationToken))
        {
            // From here on the turn behaves like a new ChatStreamAsync pass: the model sees every
            // result and may answer, call more tools or pause again.
            yield return update;
        }
    }

    /// <summary>
    /// Checks if there are pending approvals for this conversation
    /// </summary>
    /// <param name="conversationHistory">The conversation history</param>
    /// <returns>True if there are pending approvals</returns>
    public bool HasPendingApprovals(List<ChatMessage> conversationHistory)
    {
        // True only between a pause and the matching ContinueWithApprovalsAsync call, and only for
        // the same list instance.
        return _pendingApprovals.ContainsKey(conversationHistory);
    }

    /// <summary>
    /// Gets the pending approval requests for this conversation
    /// </summary>
    /// <param name="conversationHistory">The conversation history</param>
    /// <returns>List of pending approval requests</returns>
    public IReadOnlyList<FunctionApprovalRequest> GetPendingApprovalRequests(List<ChatMessage> conversationHistory)
    {
        // The lookup uses the list's identity, so callers must pass the same object they used for
        // ChatStreamAsync.
        if (_pendingApprovals.TryGetValue(conversationHistory, out var state))
        {
            // Returns the stored list itself behind a read-only type, so it reflects the state of
            // that pause.
            return state.ApprovalRequests;
        }
        // An empty result means no pause is stored for this list, not that a pause had no
        // requests.
        return Array.Empty<FunctionApprovalRequest>();
    }

    /// <summary>
    /// Common conversation processing logic used by both ChatStreamAsync and ContinueWithApprovalsAsync.
    /// </summary>
    private async IAsyncEnumerable<StreamingUpdate> ProcessConversationAsync(
        List<ChatMessage> conversationHistory,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Each pass makes one model request; the loop exits only on an empty response, a reply
        // with no function calls, or an approval pause.
        while (true)
        {
            // Get response from OpenAI
            var response = await _chatClient.GetResponseAsync(
                conversationHistory,
                _chatOptions,
                cancellationToken).ConfigureAwait(false);

            // Add assistant response to history
            conversationHistory.AddMessages(response);

            // Check if there are function calls in the response
            var lastMessage = response.Messages.LastOrDefault();
            // A response with no messages ends the turn with a Completed update and no text.
            if (lastMessage is null)
            {
                yield return new StreamingUpdate(StreamingUpdateType.Completed);
                yield break;
            }

            // Calls are read only from the last returned message, and its calls are the ones
            // answered before the next request.
            var functionCalls = lastMessage.Contents.OfType<FunctionCallContent>().ToList();

            // No calls means the model gave its final answer for this turn.
            if (functionCalls.Count == 0)
            {
                // Stream the final text response
                var text = response.Text;
                // An empty reply skips the text updates and goes straight to Completed.
                if (!string.IsNullOrEmpty(text))
                {
                    // The whole reply has already arrived; it is split into 20-character pieces so
                    // callers get TextDelta updates as with a streaming reply, e.g. 45 characters
                    // give pieces of 20, 20 and 5.
                    foreach (var chunk in ChunkText(text, 20))
                    {
                        yield return new StreamingUpdate(StreamingUpdateType.TextDelta, chunk);
                        // The 10 ms pause between pieces paces the output and lets cancellation
                        // stop the relay between pieces.
                        await Task.Delay(10, cancellationToken).ConfigureAwait(false); // Simulate streaming
                    }
                }
                // Completed is the last update of a finished turn; after it the history ends with
                // the assistant's text reply.
                yield return new StreamingUpdate(StreamingUpdateType.Completed);
                yield break;
            }

            // Separate function calls that need approval from those that don't
            var callsNeedingApproval = new List<FunctionCallContent>();
            // Splitting the calls lets safe calls run now while the others wait, both coming from
            // one model reply.
            var callsWithoutApproval = new List<FunctionCallContent>();

            // Each call is routed only by its function name, using
            // FunctionApprovalConfig.RequiresApproval; its arguments play no part in the decision.
            foreach (var call in functionCalls)
            {
                if (_approvalConfig.RequiresApproval(call.Name))
                {
                    callsNeedingApproval.Add(call);
                }
                else
                {
                    // Calls landing here run before any approval pause, so their results are in
                    // history even if the turn then stops.
                    callsWithoutApproval.Add(call);
                }
            }

            // Execute non-approval function calls immediately
            foreach (var call in callsWithoutApproval)
            {
                // The update carries only the function name; arguments are not shown for calls
                // that run without approval.
                yield return new StreamingUpdate(StreamingUpdateType.ToolCall, call.Name);
                // Raised before execution, so listeners can show progress while the tool runs.
                OnToolInvoked(call.Name);

                // Tools run one after another in the model's order, each awaited before the next
                // starts.
                var result = await ExecuteToolAsync(call, cancellationToken).ConfigureAwait(false);

                // Each result is sent to the caller and then added to history as its own Tool
                // message linked by CallId.
                yield return new StreamingUpdate(StreamingUpdateType.ToolResult, result);

                // Add tool result to conversation
                conversationHistory.Add(new ChatMessage(ChatRole.Tool,
                    new[] { new FunctionResultContent(call.CallId, result) }));
            }

            // If there are function calls that need approval, store state and pause
            if (callsNeedingApproval.Count > 0)
            {
                // Store pending approval state
                var pendingState = new PendingApprovalState();

                // Each call needing approval becomes one FunctionApprovalRequest and one
                // ApprovalRequired update, and the same call is kept by CallId so it can be run
                // later with its original arguments.
                foreach (var call in callsNeedingApproval)
                {
                    // Falls back to "Execute <name>" when the tool is unknown or has no
                    // description.
                    var description = GetFunctionDescription(call.Name);
                    // Null arguments become an empty dictionary, so approval UIs can list
                    // arguments without a null check.
                    var request = new FunctionApprovalRequest
                    {
                        CallId = call.CallId,
                        FunctionName = call.Name,
                        FunctionDescription = description,
                        Arguments = call.Arguments
                            ?? new Dictionary<string, object?>()
                    };

                    // Storing the original FunctionCallContent lets ContinueWithApprovalsAsync
                    // execute exactly what the model asked for.
                    pendingState.PendingToolCalls[call.CallId] = call;
                    pendingState.ApprovalRequests.Add(request);

                    // The request object travels with the update, so a caller can collect
                    // decisions from the stream without calling GetPendingApprovalRequests.
                    yield return new StreamingUpdate(
                        StreamingUpdateType.ApprovalRequired,
                        call.Name,
                        request);
                }

                // Store the pending state for later continuation
                _pendingApprovals[conversationHistory] = pendingState;

                // Stop here - the client should call ContinueWithApprovalsAsync
                yield break;
            }
        }
    }

    /// <summary>
    /// Gets the description for a tool by name from the dictionary
    /// </summary>
    private string GetFunctionDescription(string functionName)
    {
        // Uses the case-insensitive index, so a name differing only in case still finds a
        // description here, while ExecuteToolAsync's switch matches exact names only.
        if (_toolsByName.TryGetValue(functionName, out var aiFunction))
        {
            // A registered tool with a null description gets the same fallback text as an unknown
            // name.
            return aiFunction.Description ?? $"Execute {functionName}";
        }
        return $"Execute {functionName}";
    }

    /// <summary>
    /// Builds a dictionary of tools keyed by function name for O(1) lookups
    /// </summary>
    private static Dictionary<string, AIFunction> BuildToolsDictionary(IList<AITool> tools)
    {
        // OrdinalIgnoreCase keys mean two tools whose names differ only in case share one entry.
        var dict = new Dictionary<string, AIFunction>(StringComparer.OrdinalIgnoreCase);
        // Only AIFunction tools are indexed; other AITool kinds are skipped.
        foreach (var tool in tools.OfType<AIFunction>())
        {
            // The indexer overwrites instead of throwing, so a later tool with the same name
            // replaces an earlier one.
            dict[tool.Name] = tool;
        }
        return dict;
    }

    /// <summary>
    /// Sends a user message and streams the AI response with function calling support (backward compatible)
    /// </summary>
    public async Task<string> ChatAsync(
        List<ChatMessage> conversationHistory,
        string userMessage,
        CancellationToken cancellationToken = default)
    {
        // Stream and collect all text chunks into a single response
        var fullText = new StringBuilder();
        // Only TextDelta updates are collected; ApprovalRequired and tool updates are dropped, so
        // if a call needs approval this returns the text gathered so far and the pause stays
        // stored for ContinueWithApprovalsAsync.
        await foreach (var update in ChatStreamAsync(conversationHistory, userMessage, cancellationToken))
        {
            if (update.Type == StreamingUpdateType.TextDelta && update.Content != null)
            {
                // Pieces arrive in order, so appending them rebuilds the model's full reply text.
                fullText.Append(update.Content);
            }
        }
        // An empty string results when the turn produced no text, for example an empty reply or an
        // approval pause.
        return fullText.ToString();
    }

    /// <summary>
    /// Helper method to chunk text for streaming.
    /// </summary>
    private static IEnumerable<string> ChunkText(string text, int chunkSize)
    {
        // The index moves by chunkSize each pass, so chunkSize must be positive; an empty string
        // yields nothing.
        for (int i = 0; i < text.Length; i += chunkSize)
        {
            // Math.Min keeps the last piece inside the string, e.g. text of length 45 at i = 40
            // takes 5 characters.
            yield return text.Substring(i, Math.Min(chunkSize, text.Length - i));
        }
    }

    /// <summary>
    /// Ensures the system prompt is at the beginning of the conversation
    /// </summary>
    private static void EnsureSystemPrompt(List<ChatMessage> messages)
    {
        // Only the first message is checked: a new history [user] becomes [system, user], while a
        // history already starting with a system message is left unchanged, so repeated turns do
        // not add the prompt again.
        if (messages.Count == 0 || messages[0].Role != ChatRole.System)
        {
            // Inserting at index 0 keeps the prompt ahead of every other message, including ones
            // added before this call.
            messages.Insert(0, new ChatMessage(ChatRole.System, SystemPrompt));
        }
    }

    /// <summary>
    /// Executes a function call and returns the result as JSON string
    /// </summary>
    private async Task<string> ExecuteToolAsync(
        FunctionCallContent toolCall,
        CancellationToken cancellationToken)
    {
        // Timing covers argument reading and the tool call, and is stopped on both the success and
        // the error path before being reported.
        var stopwatch = Stopwatch.StartNew();
        // May be null for names outside the category switch; monitoring calls then get a null
        // category.
        var category = GetCategoryForTool(toolCall.Name);

        try
        {
            // Missing arguments become an empty dictionary, so tools without required arguments
            // still run, and tools that read required arguments fail in GetArg instead of on null.
            var args = toolCall.Arguments ?? new Dictionary<string, object?>();

            // Dispatch is by exact, case-sensitive name and matches the method names registered in
            // BuildTools; a name not listed here yields an error JSON result instead of an
            // exception.
            var result = toolCall.Name switch
            {
                // Display tools
                "ListMonitors" => await TroubleshootingFunctions.ListMonitors(),
                "GetAvailableDisplayModes" => await TroubleshootingFunctions.GetAvailableDisplayModes(
                    GetArg<string>(args, "monitorId")),
                "ChangeResolution" => await TroubleshootingFunctions.ChangeResolution(
                    GetArg<string>(args, "monitorId"),
                    GetArg<int>(args, "width"),
                    GetArg<int>(args, "height"),
                    GetArg<int>(args, "refreshRate")),
                "GetBrightness" => await TroubleshootingFunctions.GetBrightness(),
                "SetBrightness" => await TroubleshootingFunctions.SetBrightness(
                    GetArg<int>(args, "brightnessLevel")),

                // Network tools
                "DiagnoseNetwork" => await TroubleshootingFunctions.DiagnoseNetwork(),
                "ResetNetwork" => await TroubleshootingFunctions.ResetNetwork(
                    GetArgOrDefault(args, "mode", "repair")),

                // System tools
                "GetSystemInformation" => await TroubleshootingFunctions.GetSystemInformation(
                    GetArgOrDefault(args, "detailed", true)),
                "ListPrinters" => await TroubleshootingFunctions.ListPrinters(GetArgOrDefault<string?>(args, "printerName", null)),
                "ListConnectedDevices" => await TroubleshootingFunctions.ListConnectedDevices(GetArgOrDefault(args, "deviceType", "all"), GetArgOrDefault(args, "filterByStatus", "all")),
                "CheckElevation" => await TroubleshootingFunctions.CheckElevation(),

                // Performance tools
                "ScanHighPerformanceTasks" => await TroubleshootingFunctions.ScanHighPerformanceTasks(),
                "EndProcess" => await TroubleshootingFunctions.EndProcess(GetArg<int>(args, "processId")),
                "RestartExplorerShell" => await TroubleshootingFunctions.RestartExplorerShell(),
                "RunDiskCleanup" => await TroubleshootingFunctions.RunDiskCleanup(),
                "ClearBrowserJunk" => await TroubleshootingFunctions.ClearBrowserJunk(
                    GetArgOrDefault(args, "clearCookies", false)),
                "EmptyRecycleBin" => await TroubleshootingFunctions.EmptyRecycleBin(),
                "IdentifyStartupPrograms" => await TroubleshootingFunctions.IdentifyStartupPrograms(),
                "DisableStartupPrograms" => await TroubleshootingFunctions.DisableStartupPrograms(
                    GetArgOrDefault(args, "entryNames", Array.Empty<string>())),
                "CheckWindowsUpdates" => await TroubleshootingFunctions.CheckWindowsUpdates(),
                "AbortRestart" => await TroubleshootingFunctions.AbortRestart(),

                // Security tools
                "GetDefenderStatus" => await TroubleshootingFunctions.GetDefenderStatus(),
                "UpdateDefenderSignatures" => await TroubleshootingFunctions.UpdateDefenderSignatures(),
                "StartDefenderQuickScan" => await TroubleshootingFunctions.StartDefenderQuickScan(),
                "ScheduleDefenderOfflineScan" => await TroubleshootingFunctions.ScheduleDefenderOfflineScan(),
                "GetThreatDetections" => await TroubleshootingFunctions.GetThreatDetections(),
                "RunSecurityHealthCheck" => await TroubleshootingFunctions.RunSecurityHealthCheck(),

                // Storage tools
                "AnalyzeDiskSpace" => await TroubleshootingFunctions.AnalyzeDiskSpace(
                    GetArgOrDefault(args, "driveLetter", "C")),
                "CleanDiskSpace" => await TroubleshootingFunctions.CleanDiskSpace(
                    GetArgOrDefault(args, "driveLetter", "C")),
                "DefragmentDisk" => await TroubleshootingFunctions.DefragmentDisk(
                    GetArgOrDefault(args, "driveLetter", "C")),
                "CheckDisk" => await TroubleshootingFunctions.CheckDisk(
                    GetArgOrDefault(args, "driveLetter", "C")),

                // Audio tools
                "DiagnoseAudio" => await TroubleshootingFunctions.DiagnoseAudio(),
                "TestAudio" => await TroubleshootingFunctions.TestAudio(),
                "ResetAudioServices" => await TroubleshootingFunctions.ResetAudioServices(),
                "AdjustVolume" => await TroubleshootingFunctions.AdjustVolume(
                    GetArgOrDefault(args, "targetVolume", 50),
                    GetArgOrDefault(args, "toggleMute", false)),

                // Software tools
                "ListInstalledSoftware" => await TroubleshootingFunctions.ListInstalledSoftware(),
                "SearchInstalledSoftware" => await TroubleshootingFunctions.SearchInstalledSoftware(
                    GetArg<string>(args, "searchTerm")),
                "UninstallSoftware" => await TroubleshootingFunctions.UninstallSoftware(
                    GetArg<string>(args, "softwareName")),
                "CheckSoftwareUpdates" => await TroubleshootingFunctions.CheckSoftwareUpdates(),
                "RepairSoftware" => await TroubleshootingFunctions.RepairSoftware(
                    GetArg<string>(args, "softwareName")),
                "ListAvailableSoftware" => await TroubleshootingFunctions.ListAvailableSoftware(
                    GetArgOrDefault<string?>(args, "category", null)),
                "SearchInstallableSoftware" => await TroubleshootingFunctions.SearchInstallableSoftware(
                    GetArg<string>(args, "searchTerm")),
                "InstallSoftware" => await TroubleshootingFunctions.InstallSoftware(
                    GetArg<string>(args, "softwareName"),
                    GetArgOrDefault(args, "silent", true)),

                _ => JsonSerializer.Serialize(new { error = $"Unknown tool: {toolCall.Name}" })
            };

            // Reached for unknown tools too, so their timing is reported with a null category.
            stopwatch.Stop();
            // Duration and category are sent to the monitoring service for every call that
            // finishes without throwing, including error results returned by the tools themselves.
            SentryMonitoringService.TrackPerformance(toolCall.Name, stopwatch.Elapsed, category?.ToString());

            // Track workflow outcome for diagnostics
            var isFix = IsFixOperation(toolCall.Name);
            // appliedFix is decided only by the tool name through IsFixOperation, not by whether
            // the tool reported success.
            SentryMonitoringService.TrackWorkflowOutcome(toolCall.Name, appliedFix: isFix, category);

            // The raw string goes back to the caller and into history as the tool result.
            return result;
        }
        catch (Exception ex)
        {
            // Any exception, including a missing required argument from GetArg or a JSON
            // conversion failure, lands here and does not reach the conversation loop.
            stopwatch.Stop();
            // Sent along with the call id and elapsed milliseconds so a failure can be matched to
            // a specific model call.
            SentryMonitoringService.CaptureExecutorError(toolCall.Name, ex, category?.ToString(),
                new Dictionary<string, string>
                {
                    { "tool_call_id", toolCall.CallId },
                    { "execution_time_ms", stopwatch.ElapsedMilliseconds.ToString() }
                });

            // The model receives only the exception message, wrapped as {"error": ...}, and can
            // react to it on its next request.
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Gets the problem category for a tool name
    /// </summary>
    private static ProblemCategory? GetCategoryForTool(string toolName)
    {
        // This grouping is used for monitoring tags only and does not match the comment groups in
        // ExecuteToolAsync: network tools and CheckElevation report as Performance.
        return toolName switch
        {
            "ListMonitors" or "GetAvailableDisplayModes" or "ChangeResolution"
                or "GetBrightness" or "SetBrightness" => ProblemCategory.Display,

            "DiagnoseNetwork" or "ResetNetwork" or "CheckElevation"
                or "ScanHighPerformanceTasks" or "EndProcess" or "RestartExplorerShell"
                or "RunDiskCleanup" or "ClearBrowserJunk" or "EmptyRecycleBin"
                or "IdentifyStartupPrograms" or "DisableStartupPrograms"
                or "CheckWindowsUpdates" or "AbortRestart" => ProblemCategory.Performance,

            "GetDefenderStatus" or "UpdateDefenderSignatures" or "StartDefenderQuickScan"
                or "ScheduleDefenderOfflineScan" or "GetThreatDetections" or "RunSecurityHealthCheck"
                => ProblemCategory.Security,

            "AnalyzeDiskSpace" or "CleanDiskSpace" or "DefragmentDisk" or "CheckDisk"
                => ProblemCategory.Storage,

            "DiagnoseAudio" or "TestAudio" or "ResetAudioServices" or "AdjustVolume"
                => ProblemCategory.Audio,

            "ListInstalledSoftware" or "SearchInstalledSoftware" or "UninstallSoftware"
                or "CheckSoftwareUpdates" or "RepairSoftware" or "ListAvailableSoftware"
                or "SearchInstallableSoftware" or "InstallSoftware" => ProblemCategory.Software,

            "GetSystemInformation" or "ListPrinters" or "ListConnectedDevices" => ProblemCategory.Hardware,

            _ => null
        };
    }

    /// <summary>
    /// Determines if a tool name represents a fix operation
    /// </summary>
    private static bool IsFixOperation(string toolName) => toolName switch
    {
        "ChangeResolution" or "ClearBrowserJunk" or "SetBrightness" or "ResetNetwork"
            or "AdjustVolume" or "EndProcess" or "RestartExplorerShell" or "RunDiskCleanup"
            or "CleanDiskSpace" or "DefragmentDisk" or "RepairSoftware" or "EmptyRecycleBin"
            or "InstallSoftware" or "DisableStartupPrograms" or "StartDefenderQuickScan"
            or "UpdateDefenderSignatures" or "ScheduleDefenderOfflineScan" or "CheckDisk"
            or "ResetAudioServices" or "UninstallSoftware" => true,
        _ => false
    };

    /// <summary>
    /// Raises the ToolInvoked event for the given tool
    /// </summary>
    private void OnToolInvoked(string toolName)
    {
        // The null-conditional call makes raising the event a no-op when nothing is subscribed.
        ToolInvoked?.Invoke(this, new WorkflowProgressEventArgs($"Calling: {toolName}"));
    }

    #region Helper Methods

    /// <summary>
    /// Reads a required argument by trying, in order, a direct type match, JSON deserialization of
    /// a JsonElement, then Convert.ChangeType; e.g. a width of 1920 held as a JsonElement
    /// deserializes to the int 1920.
    /// </summary>
    private static T GetArg<T>(IDictionary<string, object?> args, string name)
    {
        // A missing key and a null value are both treated as missing.
        if (!args.TryGetValue(name, out var value) || value is null)
        {
            // The exception is caught in ExecuteToolAsync and returned to the model as an error
            // result.
            throw new ArgumentException($"Missing required argument: {name}");
        }
        // A value already of type T is returned as it is, with no conversion.
        if (value is T typed) return typed;
        // Model arguments often arrive as JsonElement values, which need JSON deserialization
        // rather than Convert.
        if (value is JsonElement json) return JsonSerializer.Deserialize<T>(json)!;
        // Convert.ChangeType handles boxed primitives such as a long 50 becoming an int 50, and
        // throws for values it cannot convert.
        return (T)Convert.ChangeType(value, typeof(T));
    }

    /// <summary>
    /// Like GetArg, but a missing, null or unconvertible value yields defaultValue; e.g.
    /// AdjustVolume without targetVolume gets 50.
    /// </summary>
    private static T GetArgOrDefault<T>(IDictionary<string, object?> args, string name, T defaultValue)
    {
        // A missing key and a null value both fall back to the default instead of throwing.
        if (!args.TryGetValue(name, out var value) || value is null)
        {
            return defaultValue;
        }
        // A value already of type T is returned as it is.
        if (value is T typed) return typed;
        // A JsonElement is deserialized, and a JsonException from that step is not caught here, so
        // it reaches ExecuteToolAsync's error path.
        if (value is JsonElement json)
        {
            // For value types such as bool the result is never null, so a JSON false is returned
            // as false and not replaced by a default of true.
            var deserialized = JsonSerializer.Deserialize<T>(json);
            // A JSON null for a reference type such as string falls back to the default, e.g.
            // "all" for deviceType.
            return deserialized is not null ? deserialized : defaultValue;
        }
        // Only this conversion step is guarded; anything it cannot convert is treated like a
        // missing argument.
        try
        {
            // Converts boxed primitives, e.g. a double 75.0 to the int 75.
            return (T)Convert.ChangeType(value, typeof(T));
        }
        catch
        {
            // Swallowing the failure keeps an optional argument from turning the whole tool call
            // into an error.
            return defaultValue;
        }
    }

    /// <summary>
    /// Each entry wraps a static TroubleshootingFunctions method; AIFunctionFactory.Create takes
    /// the tool name and parameter schema from the method signature, and those names must match the
    /// cases in ExecuteToolAsync for the calls to run.
    /// </summary>
    private static IList<AITool> BuildTools()
    {
        // The collection expression builds a new list for each agent instance; the comment groups
        // here differ from both ExecuteToolAsync and GetCategoryForTool and affect nothing at run
        // time.
        return
        [
            // System Information
            AIFunctionFactory.Create(TroubleshootingFunctions.GetSystemInformation),
            AIFunctionFactory.Create(TroubleshootingFunctions.ListPrinters),
            AIFunctionFactory.Create(TroubleshootingFunctions.ListConnectedDevices),
            AIFunctionFactory.Create(TroubleshootingFunctions.ListMonitors),
            AIFunctionFactory.Create(TroubleshootingFunctions.GetAvailableDisplayModes),

            // Display
            AIFunctionFactory.Create(TroubleshootingFunctions.ChangeResolution),
            AIFunctionFactory.Create(TroubleshootingFunctions.GetBrightness),
            AIFunctionFactory.Create(TroubleshootingFunctions.SetBrightness),

            // Network
            AIFunctionFactory.Create(TroubleshootingFunctions.DiagnoseNetwork),
            AIFunctionFactory.Create(TroubleshootingFunctions.ResetNetwork),

            // Performance & Cleanup
            AIFunctionFactory.Create(TroubleshootingFunctions.CheckElevation),
            AIFunctionFactory.Create(TroubleshootingFunctions.ScanHighPerformanceTasks),
            AIFunctionFactory.Create(TroubleshootingFunctions.EndProcess),
            AIFunctionFactory.Create(TroubleshootingFunctions.RestartExplorerShell),
            AIFunctionFactory.Create(TroubleshootingFunctions.RunDiskCleanup),
            AIFunctionFactory.Create(TroubleshootingFunctions.ClearBrowserJunk),
            AIFunctionFactory.Create(TroubleshootingFunctions.EmptyRecycleBin),
            AIFunctionFactory.Create(TroubleshootingFunctions.IdentifyStartupPrograms),
            AIFunctionFactory.Create(TroubleshootingFunctions.DisableStartupPrograms),
            AIFunctionFactory.Create(TroubleshootingFunctions.CheckWindowsUpdates),
            AIFunctionFactory.Create(TroubleshootingFunctions.AbortRestart),

            // Security
            AIFunctionFactory.Create(TroubleshootingFunctions.GetDefenderStatus),
            AIFunctionFactory.Create(TroubleshootingFunctions.UpdateDefenderSignatures),
            AIFunctionFactory.Create(TroubleshootingFunctions.StartDefenderQuickScan),
            AIFunctionFactory.Create(TroubleshootingFunctions.ScheduleDefenderOfflineScan),
            AIFunctionFactory.Create(TroubleshootingFunctions.GetThreatDetections),
            AIFunctionFactory.Create(TroubleshootingFunctions.RunSecurityHealthCheck),

            // Storage
            AIFunctionFactory.Create(TroubleshootingFunctions.AnalyzeDiskSpace),
            AIFunctionFactory.Create(TroubleshootingFunctions.CleanDiskSpace),
            AIFunctionFactory.Create(TroubleshootingFunctions.DefragmentDisk),
            AIFunctionFactory.Create(TroubleshootingFunctions.CheckDisk),

            // Audio
            AIFunctionFactory.Create(TroubleshootingFunctions.DiagnoseAudio),
            AIFunctionFactory.Create(TroubleshootingFunctions.TestAudio),
            AIFunctionFactory.Create(TroubleshootingFunctions.ResetAudioServices),
            AIFunctionFactory.Create(TroubleshootingFunctions.AdjustVolume),

            // Software Management
            AIFunctionFactory.Create(TroubleshootingFunctions.ListInstalledSoftware),
            AIFunctionFactory.Create(TroubleshootingFunctions.SearchInstalledSoftware),
            AIFunctionFactory.Create(TroubleshootingFunctions.UninstallSoftware),
            AIFunctionFactory.Create(TroubleshootingFunctions.CheckSoftwareUpdates),
            AIFunctionFactory.Create(TroubleshootingFunctions.RepairSoftware),
            AIFunctionFactory.Create(TroubleshootingFunctions.ListAvailableSoftware),
            AIFunctionFactory.Create(TroubleshootingFunctions.SearchInstallableSoftware),
            AIFunctionFactory.Create(TroubleshootingFunctions.InstallSoftware)
        ];
    }

    #endregion
}
