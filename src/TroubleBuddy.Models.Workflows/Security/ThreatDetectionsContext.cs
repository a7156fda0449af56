namespace TroubleBuddy.Models.Workflows.Security;

/// <summary>
/// Represents recent threat detections.
/// </summary>
public sealed record ThreatDetectionsContext(IReadOnlyList<ThreatDetection> Threats);
