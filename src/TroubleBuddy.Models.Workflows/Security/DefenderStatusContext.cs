namespace TroubleBuddy.Models.Workflows.Security;

/// <summary>
/// Represents Defender status.
/// </summary>
public sealed record DefenderStatusContext(
    bool RealTimeProtectionEnabled,
    bool CloudProtectionEnabled,
    DateTime SignaturesLastUpdatedUtc);
