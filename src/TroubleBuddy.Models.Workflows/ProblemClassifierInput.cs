namespace TroubleBuddy.Models.Workflows;

/// <summary>
/// Input used by the Problem‑Classification workflow’s Process node.
/// Holds just the raw text the user typed.
/// </summary>
public sealed record ProblemClassifierInput(string UserMessage)
{
    /// <summary>
    /// Raw, un‑processed HTTP payload sent by the client.
    /// </summary>
    public string UserMessage { get; init; } = UserMessage;
}
