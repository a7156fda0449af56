namespace TroubleBuddy.Models.Workflows.Security;

/// <summary>
/// Represents signature update results.
/// </summary>
public sealed record SignatureUpdateResult(bool Updated, DateTime? UpdatedAtUtc, string Message);
