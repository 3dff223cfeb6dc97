using System;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// Interval checking query (DateTime value).
    /// </summary>
    public sealed class DateTimeRangeQuery : Query
    {
        private static readonly int _hashBase = Guid.NewGuid().GetHashCode();

        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        /// <param name="from">The lower boundary of the range. If the value is null, the query is converted to a less-than-or-equal-to query.</param>
        /// <param name="to">The upper boundary of the range. If the value is null, the query is converted to a greater-than-or-equal-to query.</param>
        /// <param name="limitsInclusion">Includes either or both boundaries to the range.</param>
        public DateTimeRangeQuery(string tokenName, DateTime? from, DateTime? to, RangeLimitsInclusion limitsInclusion = RangeLimitsInclusion.Included)
        {
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
            // A missing bound becomes MinValue or MaxValue, so a null From or To leaves that side
            // open.
            From = from ?? DateTime.MinValue;
            To = to ?? DateTime.MaxValue;
            RangeLimitsInclusion = limitsInclusion;
        }
        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        /// <param name="from">The lower boundary of the range. If the value is null, the query is converted to a less-than-or-equal-to query.</param>
        /// <param name="to">The upper boundary of the range. If the value is null, the query is converted to a greater-than-or-equal-to query.</param>
        /// <param name="limitsInclusion">Includes either or both boundaries to the range.</param>
        public DateTimeRangeQuery(string tokenName, DateOnly? from, DateOnly? to, RangeLimitsInclusion limitsInclusion = RangeLimitsInclusion.Included)
        {
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
            // Both DateOnly bounds become midnight, so a To of a given day reaches only 00:00 of
            // that day, not its later hours.
            From = from == null ? DateTime.MinValue : from.Value.ToDateTime(TimeOnly.MinValue);
            To = to == null ? DateTime.MaxValue : to.Value.ToDateTime(TimeOnly.MinValue);
            RangeLimitsInclusion = limitsInclusion;
        }

        /// <summary>
        /// Token name.
        /// </summary>
        public string TokenName { get; }
        /// <summary>
        /// The lower boundary of the range. If the value is null, the query is converted to a less-than-or-equal-to query.
        /// </summary>
        public DateTime From { get; }
        /// <summary>
        /// The upper boundary of the range. If the value is null, the query is converted to a greater-than-or-equal-to query.
        /// </summary>
        public DateTime To { get; }
        /// <summary>
        /// Includes either or both boundaries To the range.
        /// </summary>
        public RangeLimitsInclusion RangeLimitsInclusion { get; }

        internal override void Visit(IQueryVisitor builder)
        {
            builder.Visit(this);
        }

        /// <summary>
        /// Hash for using as a key.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // The inclusion mode is part of the hash, so ranges that differ only in included
            // bounds are different keys.
            return _hashBase ^ TokenName.GetHashCode(StringComparison.InvariantCultureIgnoreCase) ^ From.GetHashCode() ^ To.GetHashCode() ^ RangeLimitsInclusion.GetHashCode();
        }

        /// <summary>
        /// Tests if objects are equal.
        /// </summary>
        /// <param name="obj">Object for comparison.</param>
        /// <returns>True - objects are equal, False - objects are not equal.</returns>
        public override bool Equals(object obj)
        {
            DateTimeRangeQuery query = obj as DateTimeRangeQuery;
            if (query == null) { return false; }
            // A null bound and an explicit MinValue or MaxValue bound end up equal.
            return String.Equals(TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase) && From == query.From && To == query.To && RangeLimitsInclusion == query.RangeLimitsInclusion;
        }
    }
}
