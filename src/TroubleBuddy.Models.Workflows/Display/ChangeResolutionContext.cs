/*
 * Immutable resolution-change request giving a monitor identifier, a direction string and the
 * target mode.
 */
namespace TroubleBuddy.Models.Workflows.Display;

public sealed record ChangeResolutionContext(string MonitorId, string Direction, ResolutionMode TargetMode);
