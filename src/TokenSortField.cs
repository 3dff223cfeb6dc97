/*
 * Field a token sorts on by default. Values are explicit, with NotSpecified at zero.
 */
namespace Cyriren.SearchEngine
{
    public enum TokenSortField
    {
        NotSpecified = 0,
        Id = 1,
        StringValue = 2,
        NumberValue = 3,
        DecimalValue = 4,
        DateTimeValue = 5,
        Statistic = 6
    }
}
