namespace TroubleBuddy.Models.Workflows.Storage;

/// <summary>
/// DTO returned by <c>AnalyzeDiskProcess</c>.  Contains raw metrics that the
/// decision logic in <c>CleanupRouterProcess</c> can evaluate.
/// </summary>
public sealed record DiskAnalysisResult(
    string DriveLetter,
    double UsedPercentage,
    double FreeSpaceGb,
    IReadOnlyList<string> Findings)
{
    public string DriveLetter { get; init; } = DriveLetter;

    public double UsedPercentage { get; init; } = UsedPercentage;

    /// <summary>
    /// Carried alongside UsedPercentage because the ratio alone hides drive size: 90% used of 1000
    /// GB still leaves 100 GB free.
    /// </summary>
    public double FreeSpaceGb { get; init; } = FreeSpaceGb;

    /// <summary>
    /// List of SMART issues or volume anomalies.
    /// </summary>
    public IReadOnlyList<string> Findings { get; init; } = Findings;
}
