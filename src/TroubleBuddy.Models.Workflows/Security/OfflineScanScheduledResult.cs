namespace TroubleBuddy.Models.Workflows.Security;

/// <summary>
/// Represents offline scan scheduling results.
/// </summary>
public sealed record OfflineScanScheduledResult(bool Scheduled, DateTime? ScheduledForUtc);
