using TroubleBuddy.Models.Common;

namespace TroubleBuddy.Models.Workflows;

/// <summary>
/// Payload returned by <c>ProblemClassifierProcess</c>; the “Analyze” node
/// pattern‑matches on this instance to decide which sub‑workflow to start.
/// </summary>
public sealed record ProblemClassifierOutput(
    ProblemCategory Category,
    double Confidence,
    string Reasoning,
    bool RequiresClarification,
    string? UserPrompt)
    : ReasoningBase(Reasoning)
{
    /// <summary>
    /// Category the classifier believes best matches the user’s request.
    /// </summary>
    public ProblemCategory Category { get; init; } = Category;

    /// <summary>
    /// Model confidence in the prediction (0–1).
    /// </summary>
    public double Confidence { get; init; } = Confidence;

    /// <summary>
    /// <c>true</c> if the classifier was unsure and therefore we need to ask
    /// the end‑user a clarifying question.
    /// </summary>
    public bool RequiresClarification { get; init; } = RequiresClarification;

    /// <summary>
    /// Optional free‑text message to show the user when
    /// <see cref="RequiresClarification"/> is <c>true</c>.
    /// </summary>
    public string? UserPrompt { get; init; } = UserPrompt;
}
