namespace TroubleBuddy.Models.Workflows.Security;

/// <summary>
/// Represents a Defender scan result.
/// </summary>
public sealed record DefenderScanResult(
    string ScanType,
    bool ThreatsFound,
    IReadOnlyList<string> Threats,
    TimeSpan Duration);
