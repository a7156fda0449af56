namespace TroubleBuddy.Models.Workflows.Security;

/// <summary>
/// Represents a threat detection entry.
/// </summary>
public sealed record ThreatDetection(
    string Name,
    string Severity,
    DateTime DetectedAtUtc,
    string RecommendedAction);
