namespace TroubleBuddy.Models.Workflows.Security;

/// <summary>
/// Represents a security health check outcome.
/// </summary>
public sealed record SecurityHealthCheckResult(
    bool Passed,
    IReadOnlyList<string> Issues);
