using System;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// Interval checking query (Decimal value).
    /// </summary>
    public sealed class DecimalRangeQuery : Query
    {
        private static readonly int _hashBase = Guid.NewGuid().GetHashCode();

        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        /// <param name="from">The lower boundary of the range. If the value is null, the query is converted to a less-than-or-equal-to query.</param>
        /// <param name="to">The upper boundary of the range. If the value is null, the query is converted to a greater-than-or-equal-to query.</param>
        /// <param name="limitsInclusion">Includes either or both boundaries to the range.</param>
        public DecimalRangeQuery(string tokenName, decimal? from, decimal? to, RangeLimitsInclusion limitsInclusion = RangeLimitsInclusion.Included)
        {
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
            // A null bound becomes Decimal.MinValue or Decimal.MaxValue, leaving that side open.
            From = from ?? Decimal.MinValue;
            To = to ?? Decimal.MaxValue;
            RangeLimitsInclusion = limitsInclusion;
        }
        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        /// <param name="from">The lower boundary of the range. If the value is null, the query is converted to a less-than-or-equal-to query.</param>
        /// <param name="to">The upper boundary of the range. If the value is null, the query is converted to a greater-than-or-equal-to query.</param>
        /// <param name="limitsInclusion">Includes either or both boundaries to the range.</param>
        public DecimalRangeQuery(string tokenName, double? from, double? to, RangeLimitsInclusion limitsInclusion = RangeLimitsInclusion.Included)
        {
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
            // A double bound goes through the same decimal conversion, throwing for NaN, infinity
            // or out-of-range values.
            From = from == null ? Decimal.MinValue : (decimal)from.Value;
            To = to == null ? Decimal.MaxValue : (decimal)to.Value;
            RangeLimitsInclusion = limitsInclusion;
        }

        /// <summary>
        /// Token name.
        /// </summary>
        public string TokenName { get; }
        /// <summary>
        /// The lower boundary of the range. If the value is null, the query is converted to a less-than-or-equal-to query.
        /// </summary>
        public decimal From { get; }
        /// <summary>
        /// The upper boundary of the range. If the value is null, the query is converted to a greater-than-or-equal-to query.
        /// </summary>
        public decimal To { get; }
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
            return _hashBase ^ TokenName.GetHashCode(StringComparison.InvariantCultureIgnoreCase) ^ From.GetHashCode() ^ To.GetHashCode() ^ RangeLimitsInclusion.GetHashCode();
        }

        /// <summary>
        /// Tests if objects are equal.
        /// </summary>
        /// <param name="obj">Object for comparison.</param>
        /// <returns>True - objects are equal, False - objects are not equal.</returns>
        public override bool Equals(object obj)
        {
            DecimalRangeQuery query = obj as DecimalRangeQuery;
            if (query == null) { return false; }
            // Bounds are compared by decimal value, so equal values with different scale match.
            return String.Equals(TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase) && From == query.From && To == query.To && RangeLimitsInclusion == query.RangeLimitsInclusion;
        }
    }
}
