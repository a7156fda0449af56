using System.Collections.Generic;

namespace TroubleBuddy.Models.Workflows.Software;

/// <summary>Information about available software updates.</summary>
public sealed record SoftwareUpdateInfo(
    string PackageId,
    string Version,
    string Publisher,
    string Severity);

/// <summary>Results from checking for software updates.</summary>
public sealed record SoftwareUpdateCheckResult(IReadOnlyList<SoftwareUpdateInfo> Updates);
