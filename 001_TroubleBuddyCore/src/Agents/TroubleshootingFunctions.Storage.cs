namespace TroubleBuddy.Core.Agents;

// PLACEHOLDER: replaced by the real tools
public static partial class TroubleshootingFunctions
{
    public static Task<string> AnalyzeDiskSpace(string driveLetter = "C") => throw new NotImplementedException();
    public static Task<string> CleanDiskSpace(string driveLetter = "C") => throw new NotImplementedException();
    public static Task<string> DefragmentDisk(string driveLetter = "C") => throw new NotImplementedException();
    public static Task<string> CheckDisk(string driveLetter = "C") => throw new NotImplementedException();
    public static Task<string> RunDiskCleanup() => throw new NotImplementedException();
    public static Task<string> CheckWindowsUpdates() => throw new NotImplementedException();
}
