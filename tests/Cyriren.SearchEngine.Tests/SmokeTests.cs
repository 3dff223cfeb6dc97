namespace Cyriren.SearchEngine.Tests;

public class SmokeTests
{
    [Fact]
    public async Task Smoke()
    {
        var index = await SearchEngine.Providers.GetInMemoryProvider().SetupIndex(Shop.Definition());
        var products = Shop.Products();
        await index.PutDocuments(products.ToList());
        var context = index.GetSearchContext(Shop.Alice);
        var found = await context.SearchDocuments(d => d["Price"] > 30L, 0, int.MaxValue, "Name", "Price");
        Assert.Equal(2, found.Count);
        Assert.Equal(2, await context.CountAllDocuments());
        var text = await context.SearchDocuments(d => d["Name"].ContainsText("sports"));
        Assert.Equal(2, text.Count);
        var colors = await context.GetTokensByName("Color");
        Assert.Equal(3, colors.Count);
    }
}
