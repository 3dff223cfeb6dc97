/*
 * Selects tokens of one name, with a sort field, a direction and a count.
 */
namespace Cyriren.SearchEngine.Api;

public class TokensRequest
{
    public string TokenName { get; set; } = string.Empty;
    /// <summary>
    /// By default the sort field is unspecified, the direction is ascending and Count is zero.
    /// </summary>
    public TokenSortField SortField { get; set; } = TokenSortField.NotSpecified;
    public SortDirection SortDirection { get; set; } = SortDirection.Ascending;
    public int Count { get; set; } = 0;
}
