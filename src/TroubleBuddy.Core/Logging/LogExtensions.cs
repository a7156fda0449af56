/*
 * Structured logging helpers that give each domain event a fixed numeric id and name and write it
 * through Serilog. EventIds holds the ids as Microsoft.Extensions.Logging EventId values grouped
 * by thousands: 1xxx lifecycle, 2xxx user, 3xxx data, 4xxx auth, 5xxx agent, 6xxx network and 9xxx
 * errors. Every helper on LogExtensions wraps the given Serilog logger with ForContext to add
 * EventId and EventName properties, and sometimes a ConversationId or UserId, then writes one
 * message template at a fixed level. MicrosoftLoggerExtensions returns a contextual logger built
 * from the static Serilog.Log, so its output depends on what Serilog.Log.Logger holds when it is
 * called.
 */
using System;
using Microsoft.Extensions.Logging;
using Serilog;
using ILogger = Serilog.ILogger;

namespace TroubleBuddy.Core.Logging;

/// <summary>
/// Extension methods for structured logging with domain-specific event helpers
/// Provides consistent event categories and IDs for filtering in Seq
/// </summary>
public static class LogExtensions
{
    #region Event IDs & Categories

    /// <summary>
    /// The EventId structs serve only as a source of Id and Name; the helpers copy both into plain
    /// properties rather than passing an EventId to a logging call. Each Name matches its field
    /// name, and a new entry should keep its number inside its group's thousand so the grouping
    /// stays intact.
    /// </summary>
    public static class EventIds
    {
        // Application Lifecycle
        public static readonly EventId AppStarting = new(1001, "AppStarting");
        public static readonly EventId AppShuttingDown = new(1002, "AppShuttingDown");
        public static readonly EventId AppConfigurationLoaded = new(1003, "AppConfigurationLoaded");
        public static readonly EventId AppCriticalError = new(1099, "AppCriticalError");

        // User Interaction
        public static readonly EventId UserNavigated = new(2001, "UserNavigated");
        public static readonly EventId UserClickedAction = new(2002, "UserClickedAction");
        public static readonly EventId UserStartedConversation = new(2003, "UserStartedConversation");
        public static readonly EventId UserSentMessage = new(2004, "UserSentMessage");
        public static readonly EventId UserApprovedAction = new(2005, "UserApprovedAction");
        public static readonly EventId UserDeniedAction = new(2006, "UserDeniedAction");

        // Data & Sync
        public static readonly EventId DataSyncStarted = new(3001, "DataSyncStarted");
        public static readonly EventId DataSyncSuccess = new(3002, "DataSyncSuccess");
        public static readonly EventId DataSyncFailed = new(3003, "DataSyncFailed");
        public static readonly EventId DataOperationCompleted = new(3004, "DataOperationCompleted");
        /// <summary>
        /// CacheHit and CacheMiss start a 3010 sub-block within the data group, as the
        /// function-call ids do at 5010 and TokenUsage does at 5020.
        /// </summary>
        public static readonly EventId CacheHit = new(3010, "CacheHit");
        public static readonly EventId CacheMiss = new(3011, "CacheMiss");

        // Authentication
        public static readonly EventId LoginSuccess = new(4001, "LoginSuccess");
        public static readonly EventId LoginFailed = new(4002, "LoginFailed");
        public static readonly EventId LogoutCompleted = new(4003, "LogoutCompleted");
        public static readonly EventId SessionExpired = new(4004, "SessionExpired");

        // Agent & AI Operations
        public static readonly EventId AgentRequestStarted = new(5001, "AgentRequestStarted");
        public static readonly EventId AgentRequestCompleted = new(5002, "AgentRequestCompleted");
        public static readonly EventId AgentRequestFailed = new(5003, "AgentRequestFailed");
        public static readonly EventId FunctionCallRequested = new(5010, "FunctionCallRequested");
        public static readonly EventId FunctionCallExecuted = new(5011, "FunctionCallExecuted");
        public static readonly EventId FunctionCallFailed = new(5012, "FunctionCallFailed");
        public static readonly EventId TokenUsage = new(5020, "TokenUsage");

        // Network & Connectivity
        public static readonly EventId NetworkConnected = new(6001, "NetworkConnected");
        public static readonly EventId NetworkDisconnected = new(6002, "NetworkDisconnected");
        public static readonly EventId SeqBufferFlushing = new(6010, "SeqBufferFlushing");

        // Exceptions & Errors
        public static readonly EventId UnhandledException = new(9001, "UnhandledException");
        public static readonly EventId ValidationError = new(9002, "ValidationError");
        public static readonly EventId ExternalServiceError = new(9003, "ExternalServiceError");
    }

    #endregion

    #region Application Lifecycle

    /// <summary>
    /// Only version and machine name come from the caller; the OS version string and
    /// Environment.Version, the common language runtime version, are read at the moment of the
    /// call.
    /// </summary>
    public static void AppStarting(this ILogger logger, string version, string machineName)
    {
        logger.ForContext("EventId", EventIds.AppStarting.Id)
              .ForContext("EventName", EventIds.AppStarting.Name)
              .Information("Application starting. Version: {Version}, Machine: {MachineName}, OS: {OSVersion}, Runtime: {RuntimeVersion}",
                          version, machineName, Environment.OSVersion.VersionString, Environment.Version.ToString());
    }

    /// <summary>
    /// The :c specifier writes the TimeSpan in its constant format, so an uptime of 1 day, 2 hours
    /// and 5.5 seconds renders as 1.02:00:05.5000000, and a span under a day drops the day part,
    /// e.g. 00:03:20.
    /// </summary>
    public static void AppShuttingDown(this ILogger logger, TimeSpan uptime)
    {
        logger.ForContext("EventId", EventIds.AppShuttingDown.Id)
              .ForContext("EventName", EventIds.AppShuttingDown.Name)
              .Information("Application shutting down. Uptime: {Uptime:c}", uptime);
    }

    /// <summary>
    /// Written at Fatal with the exception attached; context is a free-text label for where the
    /// failure happened. UnhandledException also logs at Fatal but under id 9001, so the two differ
    /// only by EventId and message.
    /// </summary>
    public static void AppCriticalError(this ILogger logger, Exception exception, string context)
    {
        logger.ForContext("EventId", EventIds.AppCriticalError.Id)
              .ForContext("EventName", EventIds.AppCriticalError.Name)
              .Fatal(exception, "Critical application error in {Context}", context);
    }

    #endregion

    #region User Interaction

    /// <summary>
    /// A null previousScreen is logged as the text "unknown", so the PreviousScreen property is
    /// always a string on these events.
    /// </summary>
    public static void UserNavigated(this ILogger logger, string screenName, string? previousScreen = null)
    {
        logger.ForContext("EventId", EventIds.UserNavigated.Id)
              .ForContext("EventName", EventIds.UserNavigated.Name)
              .Information("User navigated to {ScreenName} from {PreviousScreen}",
                          screenName, previousScreen ?? "unknown");
    }

    /// <summary>
    /// A null context becomes "global"; actionName is logged as given.
    /// </summary>
    public static void UserClickedAction(this ILogger logger, string actionName, string? context = null)
    {
        logger.ForContext("EventId", EventIds.UserClickedAction.Id)
              .ForContext("EventName", EventIds.UserClickedAction.Name)
              .Information("User clicked {ActionName} in context {Context}",
                          actionName, context ?? "global");
    }

    /// <summary>
    /// ConversationId goes on both as a context property and into the template, the same way in
    /// every conversation-scoped helper here. A null category becomes "unspecified".
    /// </summary>
    public static void UserStartedConversation(this ILogger logger, string conversationId, string? problemCategory = null)
    {
        logger.ForContext("EventId", EventIds.UserStartedConversation.Id)
              .ForContext("EventName", EventIds.UserStartedConversation.Name)
              .ForContext("ConversationId", conversationId)
              .Information("User started new conversation {ConversationId} for category {ProblemCategory}",
                          conversationId, problemCategory ?? "unspecified");
    }

    /// <summary>
    /// Only the length is logged, never the message text; the caller supplies the character count.
    /// </summary>
    public static void UserSentMessage(this ILogger logger, string conversationId, int messageLength)
    {
        logger.ForContext("EventId", EventIds.UserSentMessage.Id)
              .ForContext("EventName", EventIds.UserSentMessage.Name)
              .ForContext("ConversationId", conversationId)
              .Information("User sent message in conversation {ConversationId}, length: {MessageLength} chars",
                          conversationId, messageLength);
    }

    public static void UserApprovedAction(this ILogger logger, string actionName, string conversationId)
    {
        logger.ForContext("EventId", EventIds.UserApprovedAction.Id)
              .ForContext("EventName", EventIds.UserApprovedAction.Name)
              .ForContext("ConversationId", conversationId)
              .Information("User approved action {ActionName} in conversation {ConversationId}",
                          actionName, conversationId);
    }

    /// <summary>
    /// Denials are logged at Warning, while approvals use Information; a null reason becomes "not
    /// specified" under the DenialReason property.
    /// </summary>
    public static void UserDeniedAction(this ILogger logger, string actionName, string conversationId, string? reason = null)
    {
        logger.ForContext("EventId", EventIds.UserDeniedAction.Id)
              .ForContext("EventName", EventIds.UserDeniedAction.Name)
              .ForContext("ConversationId", conversationId)
              .Warning("User denied action {ActionName} in conversation {ConversationId}. Reason: {DenialReason}",
                          actionName, conversationId, reason ?? "not specified");
    }

    #endregion

    #region Data & Sync

    /// <summary>
    /// A null source is recorded as "local".
    /// </summary>
    public static void DataSyncStarted(this ILogger logger, string operationType, string? source = null)
    {
        logger.ForContext("EventId", EventIds.DataSyncStarted.Id)
              .ForContext("EventName", EventIds.DataSyncStarted.Name)
              .Information("Data sync started: {OperationType} from {Source}",
                          operationType, source ?? "local");
    }

    /// <summary>
    /// The sync helpers are separate events with no shared state; pairing a start with its success
    /// or failure is left to the caller, which also measures the duration and counts the records.
    /// </summary>
    public static void DataSyncSuccess(this ILogger logger, string operationType, int recordCount, TimeSpan duration)
    {
        logger.ForContext("EventId", EventIds.DataSyncSuccess.Id)
              .ForContext("EventName", EventIds.DataSyncSuccess.Name)
              .Information("Data sync completed successfully: {OperationType}. Records: {RecordCount}, Duration: {Duration:c}",
                          operationType, recordCount, duration);
    }

    /// <summary>
    /// Failure logs at Error with the exception attached; unlike the success event, it carries no
    /// record count or duration.
    /// </summary>
    public static void DataSyncFailed(this ILogger logger, Exception exception, string operationType)
    {
        logger.ForContext("EventId", EventIds.DataSyncFailed.Id)
              .ForContext("EventName", EventIds.DataSyncFailed.Name)
              .Error(exception, "Data sync failed: {OperationType}", operationType);
    }

    /// <summary>
    /// Logged at Debug, the lowest level used in this class, so these events appear only when the
    /// configured minimum level admits Debug.
    /// </summary>
    public static void DataOperationCompleted(this ILogger logger, string operation, string entity, TimeSpan duration)
    {
        logger.ForContext("EventId", EventIds.DataOperationCompleted.Id)
              .ForContext("EventName", EventIds.DataOperationCompleted.Name)
              .Debug("Data operation {Operation} on {Entity} completed in {Duration:c}",
                          operation, entity, duration);
    }

    #endregion

    #region Authentication

    /// <summary>
    /// userId is added as a UserId context property as well as in the template; a null authMethod
    /// becomes "default".
    /// </summary>
    public static void LoginSuccess(this ILogger logger, string userId, string? authMethod = null)
    {
        logger.ForContext("EventId", EventIds.LoginSuccess.Id)
              .ForContext("EventName", EventIds.LoginSuccess.Name)
              .ForContext("UserId", userId)
              .Information("User {UserId} logged in successfully via {AuthMethod}",
                          userId, authMethod ?? "default");
    }

    /// <summary>
    /// userId may be null and is then logged as "unknown"; unlike LoginSuccess, no UserId context
    /// property is attached.
    /// </summary>
    public static void LoginFailed(this ILogger logger, string? userId, string reason)
    {
        logger.ForContext("EventId", EventIds.LoginFailed.Id)
              .ForContext("EventName", EventIds.LoginFailed.Name)
              .Warning("Login failed for user {UserId}. Reason: {FailureReason}",
                          userId ?? "unknown", reason);
    }

    /// <summary>
    /// UserId appears only as a template property here, not as a context property.
    /// </summary>
    public static void LogoutCompleted(this ILogger logger, string userId)
    {
        logger.ForContext("EventId", EventIds.LogoutCompleted.Id)
              .ForContext("EventName", EventIds.LogoutCompleted.Name)
              .Information("User {UserId} logged out", userId);
    }

    #endregion

    #region Agent & AI Operations

    /// <summary>
    /// Opens the 5001/5002/5003 trio; the caller must log the matching completed or failed event
    /// itself and measure the duration in between.
    /// </summary>
    public static void AgentRequestStarted(this ILogger logger, string conversationId, string model)
    {
        logger.ForContext("EventId", EventIds.AgentRequestStarted.Id)
              .ForContext("EventName", EventIds.AgentRequestStarted.Name)
              .ForContext("ConversationId", conversationId)
              .Information("Agent request started for conversation {ConversationId} using model {Model}",
                          conversationId, model);
    }

    /// <summary>
    /// A missing tokenCount is logged as 0, so the TokenCount property is always numeric; an
    /// unknown count and a real zero look the same in the log.
    /// </summary>
    public static void AgentRequestCompleted(this ILogger logger, string conversationId, TimeSpan duration, int? tokenCount = null)
    {
        logger.ForContext("EventId", EventIds.AgentRequestCompleted.Id)
              .ForContext("EventName", EventIds.AgentRequestCompleted.Name)
              .ForContext("ConversationId", conversationId)
              .Information("Agent request completed for conversation {ConversationId}. Duration: {Duration:c}, Tokens: {TokenCount}",
                          conversationId, duration, tokenCount ?? 0);
    }

    /// <summary>
    /// Error level with the exception attached, keyed by ConversationId like the other
    /// conversation-scoped helpers.
    /// </summary>
    public static void AgentRequestFailed(this ILogger logger, Exception exception, string conversationId)
    {
        logger.ForContext("EventId", EventIds.AgentRequestFailed.Id)
              .ForContext("EventName", EventIds.AgentRequestFailed.Name)
              .ForContext("ConversationId", conversationId)
              .Error(exception, "Agent request failed for conversation {ConversationId}", conversationId);
    }

    /// <summary>
    /// Records only the request; whether the function ran is logged separately through
    /// FunctionCallExecuted or FunctionCallFailed.
    /// </summary>
    public static void FunctionCallRequested(this ILogger logger, string functionName, string conversationId)
    {
        logger.ForContext("EventId", EventIds.FunctionCallRequested.Id)
              .ForContext("EventName", EventIds.FunctionCallRequested.Name)
              .ForContext("ConversationId", conversationId)
              .Information("Function call requested: {FunctionName} in conversation {ConversationId}",
                          functionName, conversationId);
    }

    /// <summary>
    /// Always Information, even when success is false; the Success property tells the outcomes
    /// apart, while FunctionCallFailed takes an exception and logs at Error. Serilog binds
    /// arguments to template holes by position, so Success must stay before Duration in both lists.
    /// </summary>
    public static void FunctionCallExecuted(this ILogger logger, string functionName, string conversationId, TimeSpan duration, bool success)
    {
        logger.ForContext("EventId", EventIds.FunctionCallExecuted.Id)
              .ForContext("EventName", EventIds.FunctionCallExecuted.Name)
              .ForContext("ConversationId", conversationId)
              .Information("Function {FunctionName} executed in conversation {ConversationId}. Success: {Success}, Duration: {Duration:c}",
                          functionName, conversationId, success, duration);
    }

    public static void FunctionCallFailed(this ILogger logger, Exception exception, string functionName, string conversationId)
    {
        logger.ForContext("EventId", EventIds.FunctionCallFailed.Id)
              .ForContext("EventName", EventIds.FunctionCallFailed.Name)
              .ForContext("ConversationId", conversationId)
              .Error(exception, "Function {FunctionName} failed in conversation {ConversationId}",
                          functionName, conversationId);
    }

    /// <summary>
    /// Prompt and completion counts are logged separately and no total is computed; for example,
    /// 1200 prompt and 300 completion tokens give Prompt=1200, Completion=300.
    /// </summary>
    public static void TokenUsage(this ILogger logger, string conversationId, int promptTokens, int completionTokens, string model)
    {
        logger.ForContext("EventId", EventIds.TokenUsage.Id)
              .ForContext("EventName", EventIds.TokenUsage.Name)
              .ForContext("ConversationId", conversationId)
              .Information("Token usage for conversation {ConversationId}: Prompt={PromptTokens}, Completion={CompletionTokens}, Model={Model}",
                          conversationId, promptTokens, completionTokens, model);
    }

    #endregion

    #region Network & Connectivity

    /// <summary>
    /// Only writes the event; the forwarding of buffered logs named in the text is not carried out
    /// by this method.
    /// </summary>
    public static void NetworkConnected(this ILogger logger)
    {
        logger.ForContext("EventId", EventIds.NetworkConnected.Id)
              .ForContext("EventName", EventIds.NetworkConnected.Name)
              .Information("Network connectivity restored. Buffered logs will be forwarded to Seq.");
    }

    /// <summary>
    /// Logged at Warning, while the reconnect event is Information; neither helper takes arguments,
    /// so no connection details are recorded.
    /// </summary>
    public static void NetworkDisconnected(this ILogger logger)
    {
        logger.ForContext("EventId", EventIds.NetworkDisconnected.Id)
              .ForContext("EventName", EventIds.NetworkDisconnected.Name)
              .Warning("Network connectivity lost. Logs will be buffered locally.");
    }

    #endregion

    #region Exceptions & Errors

    /// <summary>
    /// source is a label for where the exception surfaced, logged under the Source property.
    /// </summary>
    public static void UnhandledException(this ILogger logger, Exception exception, string source)
    {
        logger.ForContext("EventId", EventIds.UnhandledException.Id)
              .ForContext("EventName", EventIds.UnhandledException.Name)
              .Fatal(exception, "Unhandled exception from {Source}", source);
    }

    /// <summary>
    /// value is turned into text before logging, so an object is captured only as its ToString
    /// result; a null value, or a ToString that returns null, is logged as "null".
    /// </summary>
    public static void ValidationError(this ILogger logger, string fieldName, string error, object? value = null)
    {
        logger.ForContext("EventId", EventIds.ValidationError.Id)
              .ForContext("EventName", EventIds.ValidationError.Name)
              .Warning("Validation failed for {FieldName}: {ValidationError}. Value: {Value}",
                          fieldName, error, value?.ToString() ?? "null");
    }

    /// <summary>
    /// Error level with both the service name and the operation attached as properties alongside
    /// the exception.
    /// </summary>
    public static void ExternalServiceError(this ILogger logger, Exception exception, string serviceName, string operation)
    {
        logger.ForContext("EventId", EventIds.ExternalServiceError.Id)
              .ForContext("EventName", EventIds.ExternalServiceError.Name)
              .Error(exception, "External service error: {ServiceName} during {Operation}",
                          serviceName, operation);
    }

    #endregion
}

/// <summary>
/// Extension methods for Microsoft.Extensions.Logging.ILogger to easily get Serilog wrapper
/// </summary>
public static class MicrosoftLoggerExtensions
{
    /// <summary>
    /// Gets a Serilog-enriched logger from a Microsoft ILogger
    /// </summary>
    public static Serilog.ILogger GetSerilogLogger<T>(this Microsoft.Extensions.Logging.ILogger<T> logger)
    {
        // The logger argument is never read; T alone sets the SourceContext, so the result equals
        // Serilog.Log.ForContext<T>() and a null receiver is not dereferenced.
        return Serilog.Log.ForContext<T>();
    }

    /// <summary>
    /// Gets a Serilog-enriched logger with a specific source context
    /// </summary>
    public static Serilog.ILogger GetSerilogLogger(this Microsoft.Extensions.Logging.ILogger logger, Type sourceContext)
    {
        // Same pattern with a runtime Type: the source context comes from sourceContext, and the
        // Microsoft logger's own category name plays no part.
        return Serilog.Log.ForContext(sourceContext);
    }
}
