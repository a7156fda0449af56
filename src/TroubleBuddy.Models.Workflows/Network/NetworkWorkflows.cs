using System.Collections.Generic;

namespace TroubleBuddy.Models.Workflows.Network;

/// <summary>High-level outcome of diagnosing network connectivity.</summary>
public sealed record NetworkDiagnosisResult(bool IsConnected, double LatencyMs, string AdapterName, IReadOnlyList<string> Steps);

/// <summary>Outcome of resetting the network adapter.</summary>
public sealed record NetworkResetResult(bool Success, string Message);

/// <summary>Outcome of flushing the DNS resolver cache.</summary>
public sealed record DnsFlushResult(bool Success, string Message);

/// <summary>Outcome of performing one or more network repair actions.</summary>
public sealed record NetworkRepairResult(bool Success, IReadOnlyList<string> ActionsTaken);
