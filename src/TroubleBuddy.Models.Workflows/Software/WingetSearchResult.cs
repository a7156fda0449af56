namespace TroubleBuddy.Models.Workflows.Software;

/// <summary>Search result from winget source.</summary>
public sealed record WingetSearchResult(
    string Id,
    string Name,
    string Version,
    string? Source = null);
