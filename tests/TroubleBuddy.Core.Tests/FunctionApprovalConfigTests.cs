/*
 * Checks which tool names each FunctionApprovalConfig preset and a custom config ask approval for.
 */
using TroubleBuddy.Core.Agents;

namespace TroubleBuddy.Core.Tests;

public class FunctionApprovalConfigTests
{
    [Fact]
    public void Presets_AskForWhatTheyName()
    {
        Assert.True(FunctionApprovalConfig.Default.RequiresApproval("EndProcess"));
        Assert.True(FunctionApprovalConfig.Default.RequiresApproval("InstallSoftware"));
        Assert.False(FunctionApprovalConfig.Default.RequiresApproval("CheckElevation"));

        Assert.True(FunctionApprovalConfig.RequireAll.RequiresApproval("CheckElevation"));
        Assert.False(FunctionApprovalConfig.None.RequiresApproval("EndProcess"));
    }

    [Fact]
    public void RequireApprovalForAll_SparesOnlyTheExempt()
    {
        var config = new FunctionApprovalConfig
        {
            RequireApprovalForAll = true,
            RequireApprovalFor = { "EndProcess" },
            ExemptFromApproval = { "CheckElevation" }
        };

        // The lower-case name still matches the exemption, so names are compared without case, and
        // the exemption outranks RequireApprovalForAll.
        Assert.False(config.RequiresApproval("checkelevation"));
        Assert.True(config.RequiresApproval("ListMonitors"));
        Assert.True(config.RequiresApproval("EndProcess"));
    }
}
