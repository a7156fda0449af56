/*
 * Immutable resolution mode of width, height, refresh rate and label; two modes with equal values
 * compare equal.
 */
namespace TroubleBuddy.Models.Workflows.Display;

public sealed record ResolutionMode(int Width, int Height, double RefreshRateHz, string Label);
