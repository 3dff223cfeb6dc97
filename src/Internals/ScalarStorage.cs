/*
 * Converts query values to the precision and range used for storage. Money values are rounded to
 * two places, away from zero, and checked against the cash bounds. Timestamps are rounded or
 * truncated to whole microseconds. Normalize rebuilds a query tree recursively and rewrites date
 * and decimal leaves. An empty range is written as From at the maximum and To at the minimum, so
 * nothing can match it.
 */
using System.Linq;
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine.Internals;

internal static class ScalarStorage
{
    /// <summary>Minimum PostgreSQL <c>money</c> value (8-byte cash with two decimal places).</summary>
    internal static readonly decimal MinMoney = -92233720368547758.08m;
    /// <summary>Maximum PostgreSQL <c>money</c> value.</summary>
    internal static readonly decimal MaxMoney = 92233720368547758.07m;

    /// <summary>Round a decimal to 2 decimal places (PostgreSQL <c>money</c> default scale).</summary>
    internal static decimal Money(decimal value)
        => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>Null-safe <see cref="Money(decimal)"/> that also bounds-checks the result into the PostgreSQL cash range.</summary>
    internal static decimal? Money(decimal? value)
    {
        if (value is null) return null;
        var rounded = Money(value.Value);
        if (rounded < MinMoney || rounded > MaxMoney)
            throw new ArgumentOutOfRangeException(nameof(value),
                $"Value is outside the PostgreSQL money range.");
        return rounded;
    }

    /// <summary>Round a timestamp to microsecond precision, ties to even.</summary>
    internal static DateTime? Timestamp(DateTime? value)
    {
        if (value is null) return null;
        var ticks = Math.DivRem(value.Value.Ticks, TimeSpan.TicksPerMicrosecond, out var remainder);
        // Ties round to even. For example, 12345 ticks gives 1234 with remainder 5, and 1234 is
        // even, so the result stays 12340 ticks. 12355 ticks gives an odd 1235, which goes up to
        // 1236, or 12360 ticks.
        if (remainder > 5 || (remainder == 5 && (ticks & 1) != 0))
            ticks++;
        // Checks that multiplying the rounded count back by ticks per microsecond cannot pass
        // DateTime.MaxValue.
        if (ticks > DateTime.MaxValue.Ticks / TimeSpan.TicksPerMicrosecond)
            throw new ArgumentOutOfRangeException(nameof(value),
                "Rounded timestamp is outside the .NET DateTime range.");
        return new DateTime(ticks * TimeSpan.TicksPerMicrosecond, DateTimeKind.Unspecified);
    }

    internal static DateTime DateParameter(DateTime value)
    {
        // The minimum and maximum dates are passed through unchanged, so they still act as open
        // bounds.
        if (value == DateTime.MinValue || value == DateTime.MaxValue) return value;
        var epoch = new DateTime(2000, 1, 1).Ticks;
        // Integer division truncates toward the 2000-01-01 point, not downward. A value 5 ticks
        // before it gives -5/10 = 0 and lands exactly on that point.
        var ticks = (value.Ticks - epoch) / TimeSpan.TicksPerMicrosecond;
        return new DateTime(epoch + ticks * TimeSpan.TicksPerMicrosecond, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Rounds date and money values in a query tree to the storage precision; values
    /// outside the storage range become empty ranges.</summary>
    internal static Query Normalize(Query query) => query switch
    {
        AndQuery q => new AndQuery(q.Queries.Select(Normalize)),
        OrQuery q => new OrQuery(q.Queries.Select(Normalize)),
        NotQuery q => new NotQuery(Normalize(q.Query)),
        DateTimeEqualsQuery q when q.Value != DateTime.MinValue && q.Value != DateTime.MaxValue => new DateTimeEqualsQuery(q.TokenName, DateParameter(q.Value)),
        DateTimeEqualsQuery q => new DateTimeRangeQuery(q.TokenName, DateTime.MaxValue, DateTime.MinValue, RangeLimitsInclusion.Included),
        DateTimeRangeQuery q => DateRange(q),
        DecimalEqualsQuery q when Money(q.Value) is var money && money >= MinMoney && money <= MaxMoney => new DecimalEqualsQuery(q.TokenName, Money(q.Value)),
        DecimalEqualsQuery q => new DecimalRangeQuery(q.TokenName, MaxMoney, MinMoney, RangeLimitsInclusion.Included),
        DecimalRangeQuery q => MoneyRange(q),
        _ => query,
    };

    private static Query DateRange(DateTimeRangeQuery q)
    {
        // A range starting at the maximum or ending at the minimum can match nothing, so it
        // becomes the empty range.
        if (q.From == DateTime.MaxValue || q.To == DateTime.MinValue)
            return new DateTimeRangeQuery(q.TokenName, DateTime.MaxValue, DateTime.MinValue, RangeLimitsInclusion.Included);

        // A bound at the minimum or maximum counts as inclusive whatever the requested inclusion,
        // so an open end stays open.
        var left  = q.From == DateTime.MinValue
            || (q.RangeLimitsInclusion is RangeLimitsInclusion.LeftIncludedRightExcluded or RangeLimitsInclusion.Included);
        var right = q.To == DateTime.MaxValue
            || (q.RangeLimitsInclusion is RangeLimitsInclusion.LeftExcludedRightIncluded or RangeLimitsInclusion.Included);
        return new DateTimeRangeQuery(
            q.TokenName,
            DateParameter(q.From),
            DateParameter(q.To),
            left
                ? right ? RangeLimitsInclusion.Included : RangeLimitsInclusion.LeftIncludedRightExcluded
                : right ? RangeLimitsInclusion.LeftExcludedRightIncluded : RangeLimitsInclusion.Excluded);
    }

    private static Query MoneyRange(DecimalRangeQuery q)
    {
        var from = Money(q.From);
        var to = Money(q.To);
        // The check runs on the rounded bounds. So 1.004 to 1.001 becomes 1.00 to 1.00 and is
        // kept, while 2.00 to 1.00 becomes empty.
        if (from > MaxMoney || to < MinMoney || from > to)
            return new DecimalRangeQuery(q.TokenName, MaxMoney, MinMoney, RangeLimitsInclusion.Included);
        // A bound beyond the cash range is clamped to the limit and made inclusive. A From of
        // -1e20 becomes MinMoney included.
        var left = from < MinMoney
            || q.RangeLimitsInclusion is RangeLimitsInclusion.LeftIncludedRightExcluded or RangeLimitsInclusion.Included;
        var right = to > MaxMoney
            || q.RangeLimitsInclusion is RangeLimitsInclusion.LeftExcludedRightIncluded or RangeLimitsInclusion.Included;

        return new DecimalRangeQuery(
            q.TokenName,
            Math.Max(from, MinMoney),
            Math.Min(to, MaxMoney),
            left
                ? right ? RangeLimitsInclusion.Included : RangeLimitsInclusion.LeftIncludedRightExcluded
                : right ? RangeLimitsInclusion.LeftExcludedRightIncluded : RangeLimitsInclusion.Excluded);
    }
}
