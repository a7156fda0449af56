namespace TroubleBuddy.Models.Workflows.Storage;

/// <summary>
/// Result packet from <c>ProcessDefragProcess</c>; tells us whether we need
/// to suggest bad‑sector repair afterwards.
/// </summary>
public sealed record DefragResult(
    bool Success,
    double FragmentationBeforePercent,
    double FragmentationAfterPercent,
    string Message)
{
    /// <summary>
    /// Reported separately from the fragmentation figures, which show the improvement as Before
    /// minus After, e.g. 18.0 − 2.5 = 15.5 percentage points.
    /// </summary>
    public bool Success { get; init; } = Success;

    /// <summary>
    /// Percentage of data fragmented *before* defrag ran.
    /// </summary>
    public double FragmentationBeforePercent { get; init; } = FragmentationBeforePercent;

    /// <summary>
    /// Percentage of data still fragmented *after* defrag completed.
    /// Compare to <c>FragmentationBeforePercent</c> to measure improvement.
    /// </summary>
    public double FragmentationAfterPercent { get; init; } = FragmentationAfterPercent;

    /// <summary>Human‑readable status (surface this in the Console window).</summary>
    public string Message { get; init; } = Message;
}
