namespace TroubleBuddy.Core.Agents;

// PLACEHOLDER: replaced by the real tools
public static partial class TroubleshootingFunctions
{
    public static Task<string> ListInstalledSoftware() => throw new NotImplementedException();
    public static Task<string> SearchInstalledSoftware(string searchTerm) => throw new NotImplementedException();
    public static Task<string> UninstallSoftware(string softwareName) => throw new NotImplementedException();
    public static Task<string> CheckSoftwareUpdates() => throw new NotImplementedException();
    public static Task<string> ListAvailableSoftware(string? category = null) => throw new NotImplementedException();
    public static Task<string> SearchInstallableSoftware(string searchTerm) => throw new NotImplementedException();
    public static Task<string> InstallSoftware(string softwareName, bool silent = true) => throw new NotImplementedException();
    private static Task<TroubleBuddy.Models.Workflows.Software.InstalledProgram?> GetInstalledProgramByNameAsync(string name) => throw new NotImplementedException();
}
