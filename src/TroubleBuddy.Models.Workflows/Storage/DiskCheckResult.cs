namespace TroubleBuddy.Models.Workflows.Storage;
public sealed record DiskCheckResult(
    bool IssuesFound,
    IReadOnlyList<string> Issues,
    string Message)
{
    /// <summary>
    /// Stored independently of Issues, so set it to match whether Issues is empty.
    /// </summary>
    public bool IssuesFound { get; init; } = IssuesFound;

    /// <summary>
    /// List of bad sectors, corrupted files or – for HDDs – SMART warnings.
    /// </summary>
    public IReadOnlyList<string> Issues { get; init; } = Issues;

    /// <summary>Explanatory text, displayed verbatim in the UI.</summary>
    public string Message { get; init; } = Message;
}
