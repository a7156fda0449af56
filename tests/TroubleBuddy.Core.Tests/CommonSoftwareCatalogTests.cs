/*
 * Checks CommonSoftwareCatalog's static lookups: alias resolution that ignores case but matches
 * whole names only, search and category results with one row per winget id, and a category list
 * that is sorted and matches the summary's order.
 */
using TroubleBuddy.Core.Agents;

namespace TroubleBuddy.Core.Tests;

public class CommonSoftwareCatalogTests
{
    [Fact]
    public void TryResolve_MatchesAliasesInAnyCase_AndLeavesUnknownNamesEmpty()
    {
        Assert.True(CommonSoftwareCatalog.TryResolve("vs code", out var id, out var name));
        Assert.Equal(("Microsoft.VisualStudioCode", "Visual Studio Code"), (id, name));
        Assert.True(CommonSoftwareCatalog.TryResolve("CHROME", out id, out _));
        Assert.Equal("Google.Chrome", id);

        // A name that merely contains an alias is not resolved, and both out values come back
        // empty.
        Assert.False(CommonSoftwareCatalog.TryResolve("Chrome browser", out id, out name));
        Assert.Equal((string.Empty, string.Empty), (id, name));
    }

    [Fact]
    public void Search_GivesOneRowPerPackage_AndNothingForABlankTerm()
    {
        Assert.Empty(CommonSoftwareCatalog.Search("  "));

        var node = Assert.Single(CommonSoftwareCatalog.Search("node"));
        Assert.Equal("OpenJS.NodeJS.LTS", node.WingetId);
        var google = CommonSoftwareCatalog.Search("google").Select(r => r.WingetId).ToList();
        Assert.Contains("Google.Chrome", google);
        Assert.Contains("Google.GoogleDrive", google);
        // A term such as "google" matches several packages, but none of them twice.
        Assert.Equal(google.Distinct().Count(), google.Count);
    }

    [Fact]
    public void Categories_GroupThePackagesOncePerId()
    {
        var browsers = CommonSoftwareCatalog.GetByCategory("browsers").Select(r => r.WingetId).ToList();
        Assert.Contains("Brave.Brave", browsers);
        Assert.Equal(browsers.Distinct().Count(), browsers.Count);
        // An unknown category yields an empty result, not an error.
        Assert.Empty(CommonSoftwareCatalog.GetByCategory("Toasters"));

        var categories = CommonSoftwareCatalog.GetCategories().ToList();
        Assert.Contains("Cloud Storage", categories);
        // The categories come back already in default string order.
        Assert.Equal(categories.Order().ToList(), categories);

        var summary = CommonSoftwareCatalog.GetCatalogSummary().ToList();
        Assert.Equal(categories, summary.Select(s => s.Category));
        Assert.Single(summary.Single(s => s.Category == "Development").Software, s => s.WingetId == "Microsoft.VisualStudioCode");
    }
}
