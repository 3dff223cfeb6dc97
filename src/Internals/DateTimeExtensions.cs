/*
 * Extension helpers that cut a DateTime down to a whole second, minute, hour or day, and turn a
 * DateOnly into a DateTime at midnight; the nullable forms pass null through.
 */
namespace Cyriren.SearchEngine.Internals;

internal static class DateTimeExtensions
{
    internal static DateTime? TruncateToSecond(this DateTime? dateTime)
    {
        if (!dateTime.HasValue)
            return null;

        // Rebuilding from components drops the sub-second ticks, so 12:34:56.789 becomes 12:34:56.
        // The result's Kind is Unspecified because this constructor takes no Kind.
        return new DateTime(dateTime.Value.Year, dateTime.Value.Month, dateTime.Value.Day, dateTime.Value.Hour, dateTime.Value.Minute, dateTime.Value.Second);
    }

    internal static DateTime TruncateToSecond(this DateTime dateTime)
    {
        return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
    }

    internal static DateTime? TruncateToMinute(this DateTime? dateTime)
    {
        if (!dateTime.HasValue)
            return null;

        return new DateTime(dateTime.Value.Year, dateTime.Value.Month, dateTime.Value.Day, dateTime.Value.Hour, dateTime.Value.Minute, 0);
    }

    internal static DateTime? TruncateToHour(this DateTime? dateTime)
    {
        if (!dateTime.HasValue)
            return null;

        return new DateTime(dateTime.Value.Year, dateTime.Value.Month, dateTime.Value.Day, dateTime.Value.Hour, 0, 0);
    }

    internal static DateTime? TruncateToDay(this DateTime? dateTime)
    {
        if (!dateTime.HasValue)
            return null;

        // Date keeps the original Kind, unlike the constructor-based truncations above.
        return dateTime.Value.Date;
    }

    internal static DateTime? ToDateTime(this DateOnly? dateOnly)
    {
        if (!dateOnly.HasValue)
            return null;

        // TimeOnly.MinValue is 00:00, so the result is midnight at the start of that day.
        return dateOnly.Value.ToDateTime(TimeOnly.MinValue);
    }

    internal static DateTime ToDateTime(this DateOnly dateOnly)
    {
        return dateOnly.ToDateTime(TimeOnly.MinValue);
    }

}
