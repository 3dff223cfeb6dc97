/*
 * Tests the Query model: text round trips through ToString and Parse, rejected and blank input,
 * culture-independent decimals, equality and hashing of terms and queries, merging of open ranges,
 * simplification of groups that always or never match, and double negation.
 */
using System.Globalization;
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine.Tests;

public class QueryTests
{
    /// <summary>
    /// Each case carries a label, which is passed as the assertion message so that a failing round
    /// trip names its kind.
    /// </summary>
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
        // The round trip is judged by equal text and by the same runtime type, not by Query
        // equality.
        Assert.True(text == parsed.ToString(), kind);
        Assert.IsType(query.GetType(), parsed);
    }

    [Fact]
    public void ParseRefusesWhatItDoesNotKnowAndReadsBlankAsNoQuery()
    {
        // A bare ">" comparison is refused with ArgumentException. Blank text yields null, not a
        // query.
        Assert.Throws<ArgumentException>(() => Query.Parse("Price>5"));
        Assert.Null(Query.Parse("  "));
    }

    [Fact]
    public void NegationBindsToItsLiteralAndAnUnclosedCodeEndsTheText()
    {
        // The "!" applies only to Color=='red', not to the whole OR.
        Assert.Equal(Query.Build(d => !(d["Color"] == "red") | d["Price"] == 5L), Query.Parse("!Color=='red'|Price==5"));
        // A "[" inside the quoted value makes Parse throw FormatException.
        Assert.Throws<FormatException>(() => Query.Parse("Color=='[red'"));
    }

    [Fact]
    public void DecimalsAreWrittenAndReadWithAPointUnderAnyCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // The de-DE culture writes decimals with a comma, so this checks that the text form still
        // uses a point.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var query = Query.Build(d => d["Weight"] == 1.5m & d["Weight"].ValueInRange(0.5m, 2.5m));
            // A decimal carries an m suffix, and a two-sided inclusive range is written as
            // lower<=token<=upper.
            Assert.Equal("(Weight==1.5m&0.5m<=Weight<=2.5m)", query.ToString());
            Assert.Equal(query, Query.Parse(query.ToString()));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void TermsAndQueriesThatAreEqualHashAlike()
    {
        // Terms compare without regard to case, so "Sea" and "sea" collapse into one, both in
        // TermsList and in a set of Api.Term. An empty string array converts to an empty
        // TermsList.
        Assert.Single(new TermsList("Sea", "sea"));
        Assert.Single(new HashSet<Api.Term> { new() { Value = "Sea" }, new() { Value = "sea" } });
        Assert.Empty((TermsList)Array.Empty<string>());
        // The precomposed é and an e followed by a combining accent give equal queries with equal
        // hashes.
        Assert.Single(new HashSet<Query> { Query.Build(d => d["Color"].FitToVariable("caf\u00e9")), Query.Build(d => d["Color"].FitToVariable("cafe\u0301")) });
    }

    [Fact]
    public void OpenRangesOnOneTokenMergeIntoOneRange()
    {
        // ">= 5" and "< 10" on the same token become one range that includes 5 and excludes 10.
        var merged = Query.Build(d => d["Price"] >= 5L & d["Price"] < 10L);
        Assert.Equal(Query.Build(d => d["Price"].ValueInRange(5L, 10L, RangeLimitsInclusion.LeftIncludedRightExcluded)).ToString(), merged.ToString());
    }

    [Fact]
    public void GroupsThatNeverOrAlwaysMatchKeepThatMeaningInAndOfOrGroups()
    {
        // The never-matching query is the negation of AllwaysQuery.
        var never = !Query.AllwaysQuery;
        var red = Query.Build(d => d["Color"] == "red");
        // An OR holding only never reduces to never, and so does an AND that contains it. An OR
        // with an always-true AND member reduces to always.
        Assert.Equal(never, Query.TransformToSimpleAndGroupsQuery(new OrQuery(never)));
        Assert.Equal(never, Query.TransformToSimpleAndGroupsQuery(new AndQuery(red, new OrQuery(never))));
        Assert.Equal(Query.AllwaysQuery, Query.TransformToSimpleAndGroupsQuery(new OrQuery(red, new AndQuery(Query.AllwaysQuery))));
    }

    [Fact]
    public void DoubleNegationCancels()
    {
        var query = Query.Build(d => d["Color"] == "red");
        // Same requires the very instance back, not an equal copy.
        Assert.Same(query, !!query);
    }
}
