/*
 * A token as read back from the index: an entry id, value id and name, nullable typed values, and
 * an integer statistic.
 */
using System;

namespace Cyriren.SearchEngine
{
    public interface ITokenEntry
    {
        long Id { get; }
        long ValueId { get; }
        string Name { get; }
        Guid? GuidValue { get; }
        long? NumberValue { get; }
        DateTime? DateTimeValue { get; }
        decimal? DecimalValue { get; }
        string StringValue { get; }
        int Statistic { get; }
    }
}
