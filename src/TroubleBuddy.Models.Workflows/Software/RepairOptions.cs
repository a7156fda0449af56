namespace TroubleBuddy.Models.Workflows.Software;

/// <summary>Options for software repair.</summary>
public sealed record RepairOptions(
    string PackageName,
    bool ForceRepair,
    string Arguments);
