/*
 * Immutable wrapper around a read-only list of MonitorInfo entries.
 */
using System.Collections.Generic;

namespace TroubleBuddy.Models.Workflows.Display;

public sealed record MonitorListContext(IReadOnlyList<MonitorInfo> Monitors);
