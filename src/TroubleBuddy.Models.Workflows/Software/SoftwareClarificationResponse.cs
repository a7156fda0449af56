namespace TroubleBuddy.Models.Workflows.Software;

/// <summary>
/// Result of the AI-driven software clarification step — the clarified software name.
/// </summary>
/// <param name="SoftwareName">The clarified software name.</param>
public record SoftwareClarificationResponse(string SoftwareName);
