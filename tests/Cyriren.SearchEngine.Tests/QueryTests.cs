namespace Cyriren.SearchEngine.Tests;

public class QueryTests
{
    public static TheoryData<string, Query> Queries => new()
    {
        { "and, or, not", Query.Build(d => d["Color"] == "red" & (d["Price"] == 5L | !(d["Weight"] == 1.5m))) },
        { "ranges", Query.Build(d => d["Price"].ValueInRange(1L, 9L, RangeLimitsInclusion.LeftIncludedRightExcluded) &
            d["Added"].ValueInRange(new DateTime(2024, 1, 1), new DateTime(2024, 2, 1)) & d["Weight"] > 0.5m) },
        { "text and null", Query.Build(d => d["Name"].ContainsText("sports car") | d["Color"].ValueIsNull()) },
        { "guid and token id", Query.Build(d => d["Owner"] == Guid.Parse("6f9619ff-8b86-d011-b42d-00c04fc964ff") & d["Color"].Any()) },
    };

    [Theory]
    [MemberData(nameof(Queries))]
    public void TextFormParsesBackToTheSameQuery(string kind, Query query)
    {
        var text = query.ToString();
        var parsed = Query.Parse(text);
        Assert.True(text == parsed.ToString(), kind);
        Assert.IsType(query.GetType(), parsed);
    }

    [Fact]
    public void ParseRefusesWhatItDoesNotKnowAndReadsBlankAsNoQuery()
    {
        Assert.Throws<ArgumentException>(() => Query.Parse("Price>5"));
        Assert.Null(Query.Parse("  "));
    }

    [Fact]
    public void OpenRangesOnOneTokenMergeIntoOneRange()
    {
        var merged = Query.Build(d => d["Price"] >= 5L & d["Price"] < 10L);
        Assert.Equal(Query.Build(d => d["Price"].ValueInRange(5L, 10L, RangeLimitsInclusion.LeftIncludedRightExcluded)).ToString(), merged.ToString());
    }

    [Fact]
    public void DoubleNegationCancels()
    {
        var query = Query.Build(d => d["Color"] == "red");
        Assert.Same(query, !!query);
    }
}
