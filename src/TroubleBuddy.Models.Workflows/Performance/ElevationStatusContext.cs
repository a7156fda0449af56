namespace TroubleBuddy.Models.Workflows.Performance;

/// <summary>
/// Represents process elevation status.
/// </summary>
public sealed record ElevationStatusContext(bool IsElevated, string Message);
