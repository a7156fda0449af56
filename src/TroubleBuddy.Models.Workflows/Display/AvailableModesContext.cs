/*
 * Immutable record pairing a monitor identifier with a read-only list of its resolution modes.
 */
using System.Collections.Generic;

namespace TroubleBuddy.Models.Workflows.Display;

public sealed record AvailableModesContext(string MonitorId, IReadOnlyList<ResolutionMode> Modes);
