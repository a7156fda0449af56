/*
 * Immutable records carrying the options for a restart request and the results of scheduling or
 * aborting it.
 */
using System;

namespace TroubleBuddy.Models.Workflows.Performance;

public sealed record RestartOptions(int DelaySeconds, bool ForceCloseApps, string Message, string Reason);
public sealed record RestartScheduledResult(bool Success, DateTime ScheduledForUtc);
public sealed record RestartAbortedResult(bool Success, string Message);
