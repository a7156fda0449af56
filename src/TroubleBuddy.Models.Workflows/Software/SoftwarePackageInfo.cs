namespace TroubleBuddy.Models.Workflows.Software;

/// <summary>Software package information returned from winget search.</summary>
public sealed record SoftwarePackageInfo(
    string WingetId,
    string DisplayName,
    string Description,
    string Category,
    bool RequiresAdmin = true);
