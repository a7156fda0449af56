/*
 * Immutable records that carry data for a performance workflow: scan settings, per-process CPU and
 * memory readings, the processes chosen for ending, and the success flag and message returned by
 * each maintenance step.
 */
using System;
using System.Collections.Generic;

namespace TroubleBuddy.Models.Workflows.Performance;

public sealed record ScanOptions(
    TimeSpan SampleDuration,
    bool IncludeSystemProcesses,
    double CpuThresholdPercent);

public sealed record ProcessUsageInfo(
    int ProcessId,
    string Name,
    double CpuPercent,
    double MemoryMb);

public sealed record HighPerformanceTasksContext(IReadOnlyList<ProcessUsageInfo> Tasks);

/// <summary>
/// SelectedPids holds process IDs of the same int type as ProcessUsageInfo.ProcessId.
/// </summary>
public sealed record EndTasksContext(Guid SessionId, string Action, IReadOnlyList<int> SelectedPids);

public sealed record TaskEndResult(bool Success, string Message, IReadOnlyList<int> TerminatedPids);

public sealed record ExplorerRestartResult(bool Success, string Message);

public sealed record DiskCleanResult(bool Success, string Message, double SpaceFreedMb);

public sealed record WindowsUpdateResult(bool Success, string Message, DateTime? LastCheckedUtc);
