namespace TroubleBuddy.Core.Agents;

// PLACEHOLDER: replaced by the real tools
public static partial class TroubleshootingFunctions
{
    public static Task<string> GetDefenderStatus() => throw new NotImplementedException();
    public static Task<string> UpdateDefenderSignatures() => throw new NotImplementedException();
    public static Task<string> StartDefenderQuickScan() => throw new NotImplementedException();
    public static Task<string> ScheduleDefenderOfflineScan() => throw new NotImplementedException();
    public static Task<string> GetThreatDetections() => throw new NotImplementedException();
    public static Task<string> RunSecurityHealthCheck() => throw new NotImplementedException();
}
