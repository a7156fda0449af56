using System;
using System.Collections.Generic;
using Sentry;
using TroubleBuddy.Models.Common;

namespace TroubleBuddy.Core.Monitoring;

/// <summary>
/// Service for sending monitoring events and errors to Sentry
/// </summary>
public static class SentryMonitoringService
{
    /// <summary>
    /// Captures an executor error with context for debugging
    /// </summary>
    /// <param name="executorName">Name of the executor that failed</param>
    /// <param name="exception">The exception that occurred</param>
    /// <param name="category">Problem category context</param>
    /// <param name="additionalContext">Additional context data</param>
    public static void CaptureExecutorError(
        string executorName,
        Exception exception,
        string? category = null,
        Dictionary<string, string>? additionalContext = null)
    {
        // Tags, extras and level are set on a scope for this event alone, so they do not stay
        // attached to later events.
        SentrySdk.CaptureException(exception, scope =>
        {
            scope.SetTag("executor", executorName);
            scope.SetTag("error_type", "executor_failure");
            
            // An empty category is treated like null and adds no tag.
            if (!string.IsNullOrEmpty(category))
            {
                scope.SetTag("category", category);
            }

            if (additionalContext != null)
            {
                foreach (var kvp in additionalContext)
                {
                    // Keys from the caller go into extras as given; a repeated key overwrites the
                    // value set by an earlier call.
                    scope.SetExtra(kvp.Key, kvp.Value);
                }
            }

            scope.Level = SentryLevel.Error;
        });
    }

    /// <summary>
    /// Captures a workflow execution error
    /// </summary>
    /// <param name="workflowName">Name of the workflow</param>
    /// <param name="errorMessage">Error message</param>
    /// <param name="category">Problem category</param>
    /// <param name="additionalContext">Additional context data</param>
    public static void CaptureWorkflowError(
        string workflowName,
        string errorMessage,
        ProblemCategory? category = null,
        Dictionary<string, string>? additionalContext = null)
    {
        // The failure is sent as a message with no exception or stack trace; the text joins
        // the workflow name and the error message. As in CaptureExecutorError, the tags belong to
        // this event's own scope.
        SentrySdk.CaptureMessage($"{workflowName} failed: {errorMessage}", scope =>
        {
            scope.SetTag("workflow", workflowName);
            scope.SetTag("error_type", "workflow_error");
            
            if (category.HasValue)
            {
                // The enum name, not its number, becomes the tag value, so renaming a
                // ProblemCategory member changes the tag text.
                scope.SetTag("category", category.Value.ToString());
            }

            if (additionalContext != null)
            {
                foreach (var kvp in additionalContext)
                {
                    scope.SetExtra(kvp.Key, kvp.Value);
                }
            }

            scope.Level = SentryLevel.Error;
        }, SentryLevel.Error);
    }

    /// <summary>
    /// Tracks a performance metric for an operation
    /// </summary>
    /// <param name="operationName">Name of the operation</param>
    /// <param name="duration">Duration of the operation</param>
    /// <param name="category">Problem category</param>
    /// <param name="additionalTags">Additional tags</param>
    public static void TrackPerformance(
        string operationName,
        TimeSpan duration,
        string? category = null,
        Dictionary<string, string>? additionalTags = null)
    {
        // Durations are formatted with two decimals in the current culture, so a 1234.5678 ms run
        // gives "1234.57" ms and "1.23" seconds.
        var tags = new Dictionary<string, string>
        {
            { "operation", operationName },
            { "duration_ms", duration.TotalMilliseconds.ToString("F2") },
            { "duration_seconds", duration.TotalSeconds.ToString("F2") }
        };

        if (!string.IsNullOrEmpty(category))
        {
            // Caller tags are merged after these, so an additional tag named "category",
            // "operation" or "duration_ms" replaces the computed value.
            tags["category"] = category;
        }

        if (additionalTags != null)
        {
            foreach (var kvp in additionalTags)
            {
                tags[kvp.Key] = kvp.Value;
            }
        }

        // Use breadcrumbs for performance tracking instead of spans
        var message = $"{operationName} took {duration.TotalSeconds:F2} seconds";
        // Only runs longer than 10 seconds are raised to Warning; exactly 10.00 seconds stays
        // Info.
        var level = duration.TotalSeconds > 10 ? BreadcrumbLevel.Warning : BreadcrumbLevel.Info;

        // A breadcrumb is only buffered and is sent with the next captured event, so a timing
        // shows up only if an error or message follows.
        SentrySdk.AddBreadcrumb(message, "performance", null, tags, level);
    }

    /// <summary>
    /// Tracks problem category selection for analytics
    /// </summary>
    /// <param name="category">Problem category</param>
    public static void TrackProblemCategory(ProblemCategory category)
    {
        SentrySdk.AddBreadcrumb(
            message: $"Problem category: {category}",
            category: "analytics",
            data: new Dictionary<string, string>
            {
                { "analytics_type", "problem_category" },
                { "category", category.ToString() }
            },
            level: BreadcrumbLevel.Info);
    }

    /// <summary>
    /// Tracks whether a fix was applied in a workflow
    /// </summary>
    /// <param name="workflowName">Name of the workflow</param>
    /// <param name="appliedFix">Whether a fix was applied</param>
    /// <param name="category">Problem category</param>
    public static void TrackWorkflowOutcome(
        string workflowName,
        bool appliedFix,
        ProblemCategory? category = null)
    {
        // "applied_fix" is lowercased so it reads "true" or "false" rather than the "True" or
        // "False" that bool.ToString gives.
        var tags = new Dictionary<string, string>
        {
            { "analytics_type", "workflow_outcome" },
            { "workflow", workflowName },
            { "outcome", appliedFix ? "fix_applied" : "diagnostics_only" },
            { "applied_fix", appliedFix.ToString().ToLowerInvariant() }
        };

        if (category.HasValue)
        {
            tags["category"] = category.Value.ToString();
        }

        SentrySdk.AddBreadcrumb(
            message: $"Workflow {workflowName}: {(appliedFix ? "Fix applied" : "Diagnostics only")}",
            category: "analytics",
            data: tags,
            level: BreadcrumbLevel.Info);
    }

    /// <summary>
    /// Tracks user elevation status (especially useful for tracking blocked actions)
    /// </summary>
    /// <param name="isElevated">Whether the process is running as administrator</param>
    /// <param name="operationName">Name of the operation being attempted</param>
    /// <param name="operationFailed">Whether the operation failed due to insufficient permissions</param>
    public static void TrackElevationStatus(
        bool isElevated,
        string? operationName = null,
        bool? operationFailed = null)
    {
        var tags = new Dictionary<string, string>
        {
            { "analytics_type", "elevation_status" },
            { "is_elevated", isElevated.ToString().ToLowerInvariant() }
        };

        if (!string.IsNullOrEmpty(operationName))
        {
            tags["operation"] = operationName;
        }

        // An event is sent only when the operation failed and the process is not elevated; a
        // failure while elevated is kept as a breadcrumb only.
        if (operationFailed == true && !isElevated)
        {
            tags["operation_failed"] = "true";
            
            // Send as warning event for visibility, with the tags and level on its own scope
            SentrySdk.CaptureMessage($"Operation '{operationName}' failed due to insufficient elevation", scope =>
            {
                scope.SetTag("error_type", "elevation_failure");
                // With no operation name the tag reads "unknown", but the message above prints an
                // empty name between the quotes.
                scope.SetTag("operation", operationName ?? "unknown");
                scope.Level = SentryLevel.Warning;
            }, SentryLevel.Warning);
        }
        else
        {
            // A null operationFailed adds no tag, while false is recorded as "false".
            if (operationFailed.HasValue)
            {
                tags["operation_failed"] = operationFailed.Value.ToString().ToLowerInvariant();
            }

            SentrySdk.AddBreadcrumb(
                message: $"Elevation check: {(isElevated ? "Elevated" : "Not elevated")}",
                category: "analytics",
                data: tags,
                level: BreadcrumbLevel.Info);
        }
    }

    /// <summary>
    /// Tracks when a timeout occurs
    /// </summary>
    /// <param name="operationName">Name of the operation that timed out</param>
    /// <param name="timeoutDuration">The timeout duration</param>
    /// <param name="category">Problem category</param>
    public static void TrackTimeout(
        string operationName,
        TimeSpan timeoutDuration,
        string? category = null)
    {
        // These tags and the extra go on the timeout message's own scope, not on later events.
        SentrySdk.CaptureMessage($"{operationName} timed out after {timeoutDuration.TotalSeconds:F2} seconds", scope =>
        {
            scope.SetTag("error_type", "timeout");
            scope.SetTag("operation", operationName);
            
            if (!string.IsNullOrEmpty(category))
            {
                scope.SetTag("category", category);
            }
            
            // The extra keeps the raw double, while the message rounds it to two decimals, e.g.
            // 30.456 s becomes "30.46 seconds".
            scope.SetExtra("timeout_duration_seconds", timeoutDuration.TotalSeconds);
            scope.Level = SentryLevel.Warning;
        }, SentryLevel.Warning);
    }

    /// <summary>
    /// Adds a breadcrumb for workflow steps (useful for tracing)
    /// </summary>
    /// <param name="message">Breadcrumb message</param>
    /// <param name="workflowName">Name of the workflow</param>
    /// <param name="level">Breadcrumb level</param>
    public static void AddWorkflowBreadcrumb(
        string message,
        string? workflowName = null,
        BreadcrumbLevel level = BreadcrumbLevel.Info)
    {
        // The workflow name becomes the breadcrumb category itself; with no name the category
        // falls back to "workflow".
        SentrySdk.AddBreadcrumb(
            message: message,
            category: workflowName ?? "workflow",
            level: level);
    }

    /// <summary>
    /// Sets user context if available (e.g., from logged-in user)
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="additionalData">Additional user data</param>
    public static void SetUserContext(string? userId = null, Dictionary<string, string>? additionalData = null)
    {
        SentrySdk.ConfigureScope(scope =>
        {
            // A null or empty id leaves any user already on the scope unchanged instead of
            // clearing it.
            if (!string.IsNullOrEmpty(userId))
            {
                scope.User = new SentryUser { Id = userId };
            }

            if (additionalData != null)
            {
                foreach (var kvp in additionalData)
                {
                    scope.SetExtra(kvp.Key, kvp.Value);
                }
            }
        });
    }
}
