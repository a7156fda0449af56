namespace TroubleBuddy.Models.Workflows.Software;

/// <summary>Result from a software installation operation.</summary>
public sealed record SoftwareInstallationResult(
    bool Success,
    string Message,
    string? InstalledVersion = null,
    int? ExitCode = null);
