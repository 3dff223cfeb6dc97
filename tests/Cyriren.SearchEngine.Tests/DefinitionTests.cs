/*
 * Checks the index definition built by the Shop fixture and the static helpers on SearchEngine:
 * token names and value types, token extraction from documents and patches, document-type
 * detection, value-id generation and the start and finish of date periods.
 */
namespace Cyriren.SearchEngine.Tests;

public class DefinitionTests
{
    [Fact]
    public void DeclaredIndexYieldsTheTokenDefinitionsOfItsBuilder()
    {
        var definition = Shop.Definition(3);
        // Both definition tests call Build before they read tokens or document types from the
        // definition.
        definition.Build();
        var tokens = ((ISearchIndexDefinition)definition).BuildTokenDefinitions().ToList();
        Assert.Equal(("shop", 3), (definition.IndexName, definition.IndexVersionNumber));
        // Token order follows the builder's declarations, and tokens[1] and tokens[5] below rely
        // on those being Color and City.
        Assert.Equal(["Name", "Color", "Price", "Weight", "Added", "City"], tokens.Select(x => x.Name));
        Assert.Equal([ValueType.Text, ValueType.String, ValueType.Number, ValueType.Decimal, ValueType.DateTime, ValueType.String],
            tokens.Select(x => x.MainValueType));
        // The patch's Price merges with the document's one.
        var price = tokens.Single(x => x.Name == "Price");
        // A PricePatch yields the same Price token as a Product, here with NumberValue 150.
        Assert.Equal(150L, price.BuildTokens(new PricePatch { Price = 150 }).Single().NumberValue);
        Assert.Equal(["red", "green", "blue"], tokens[1].GetKnownTokens().Select(x => x.StringValue));
        // City comes from the nested Store of the product, not from a field of Product itself.
        Assert.Equal("Lyon", tokens[5].BuildTokens(new Product { Store = new Store { City = "Lyon" } }).Single().StringValue);
    }

    [Fact]
    public void DocumentTypesAreToldApart()
    {
        var definition = (ISearchIndexDefinition)Shop.Definition();
        ((SearchIndexDefinition)definition).Build();
        Assert.Equal(DocumentType.Document, definition.GetDocumentType(new Product()));
        Assert.Equal(DocumentType.Patch, definition.GetDocumentType(new PricePatch()));
        Assert.Equal(DocumentType.Unknown, definition.GetDocumentType("text"));
        // GetDocumentType answers Unknown for an unindexed type, but GetDocumentId throws
        // ArgumentException for it.
        Assert.Throws<ArgumentException>(() => definition.GetDocumentId("text"));
    }

    [Fact]
    public void ValueIdsLieOutsideTheIntRange()
    {
        // A generated id passes IsValueId, while a small plain number such as 5 does not.
        Assert.True(SearchEngine.IsValueId(SearchEngine.GenerateValueId(5L)));
        Assert.True(SearchEngine.IsValueId(SearchEngine.GenerateValueId("red")));
        Assert.False(SearchEngine.IsValueId(5));
        // Equal numbers share an id across double and decimal, strings keep their case, and a null
        // string and a null long share one id.
        Assert.Equal(SearchEngine.GenerateValueId(2.5), SearchEngine.GenerateValueId(2.5m));
        Assert.NotEqual(SearchEngine.GenerateValueId("red"), SearchEngine.GenerateValueId("Red"));
        Assert.Equal(SearchEngine.GenerateValueId((string)null), SearchEngine.GenerateValueId((long?)null));
        // Size is backed by long with Large = 2, so the enum value gets the same id as 2L.
        Assert.Equal(SearchEngine.GenerateValueId(2L), SearchEngine.GenerateValueId((Size?)Size.Large));
        // NaN and positive infinity must not collapse into one id.
        Assert.NotEqual(SearchEngine.GenerateValueId(double.NaN), SearchEngine.GenerateValueId(float.PositiveInfinity));
    }

    private enum Size : long { Large = 2 }

    [Fact]
    public void DateHelpersGivePeriodBounds()
    {
        // The sample moment falls in the third quarter, so quarter bounds run from July 1 to
        // September 30. Every finish time ends at 23:59:59.999 of the last day, not at the next
        // midnight.
        var day = new DateTime(2024, 8, 15, 13, 30, 0);
        Assert.Equal(new DateTime(2024, 8, 1), day.MonthStartTime());
        Assert.Equal(new DateTime(2024, 8, 31, 23, 59, 59, 999), day.MonthFinishTime());
        Assert.Equal(new DateTime(2024, 7, 1), day.QuarterStartTime());
        Assert.Equal(new DateTime(2024, 9, 30, 23, 59, 59, 999), day.QuarterFinishTime());
        Assert.Equal(new DateTime(2024, 1, 1), day.YearStartTime());
        Assert.Equal(new DateTime(2024, 12, 31, 23, 59, 59, 999), day.YearFinishTime());
        Assert.Equal(new DateTime(2024, 8, 15), day.DayStartTime());
        Assert.Equal(new DateTime(2024, 8, 15, 23, 59, 59, 999), day.DayFinishTime());
    }
}
