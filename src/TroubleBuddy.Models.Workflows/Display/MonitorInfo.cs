namespace TroubleBuddy.Models.Workflows.Display;

/// <summary>Describes a single display monitor.</summary>
public sealed record MonitorInfo(string Id, string Name, string CurrentResolution, double RefreshRateHz, bool IsPrimary);
