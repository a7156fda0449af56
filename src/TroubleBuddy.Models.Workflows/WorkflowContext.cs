using System;
using System.Collections.Generic;
using TroubleBuddy.Models.Common;
using TroubleBuddy.Models.Workflows.Storage;

namespace TroubleBuddy.Models.Workflows;

/// <summary>
/// Per‑execution bag that every node can write into.
/// </summary>
public sealed class WorkflowContext
{
    /// <summary>
    /// Unique trace ID for a workflow run.
    /// Put this into your log scope to make tracing painless.
    /// </summary>
    public string WorkflowId { get; init; } = string.Empty;

    public ProblemCategory Category { get; init; }

    /// <summary>
    /// Ordered list of human‑readable entries, e.g.
    /// <c>"Classifier confidence 0.92"</c>, <c>"User confirmed YES"</c>,
    /// <c>"Sub‑flow aborted – disk space &lt; 5 GiB"</c>…
    /// Exposed as <see cref="IList{String}"/> so we can both add and read.
    /// </summary>
    public IList<string> ReasoningLog { get; } = new List<string>();

    /// <summary>
    /// Stamped in UTC when the context is constructed; set EndTime in UTC too so the two subtract
    /// correctly.
    /// </summary>
    public DateTime StartTime { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Null while the run is still in progress.
    /// </summary>
    public DateTime? EndTime { get; set; }
}
