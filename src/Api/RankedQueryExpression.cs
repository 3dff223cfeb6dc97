/*
 * Pairs a query expression string with an integer rank that defaults to zero.
 */
namespace Cyriren.SearchEngine.Api;


public class RankedQueryExpression
{
    public required string QueryExpression { get; init; }
    public int Rank { get; set; } = 0;
}
