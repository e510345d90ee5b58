using Xunit;

namespace Brivenia.Optimizely.Tests;

[Collection("site")]
public class StartupTests(SiteFixture site)
{
    [Fact]
    public async Task TheEntryFolderHoldsTheDamFolders()
    {
        var children = await site.Json(site.Client(), "/host/query/getchildren?referenceId=" + BriveniaContentProvider.GetEntryPoint());
        Assert.Contains(children.AsArray(), c => (string)c["name"] == "Marketing");
    }
}
