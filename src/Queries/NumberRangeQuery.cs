using System;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// Interval checking query (Int64 value).
    /// </summary>
    public sealed class NumberRangeQuery : Query
    {
        private static readonly int _hashBase = Guid.NewGuid().GetHashCode();

        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        /// <param name="from">The lower boundary of the range. If the value is null, the query is converted to a less-than-or-equal-to query.</param>
        /// <param name="to">The upper boundary of the range. If the value is null, the query is converted to a greater-than-or-equal-to query.</param>
        /// <param name="limitsInclusion">Includes either or both boundaries to the range.</param>
        public NumberRangeQuery(string tokenName, Int64? from, Int64? to, RangeLimitsInclusion limitsInclusion = RangeLimitsInclusion.Included)
        {
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
            // A null bound becomes Int64.MinValue or Int64.MaxValue, so NumberRangeQuery("n", 5,
            // null) covers 5 and up.
            From = from ?? Int64.MinValue;
            To = to ?? Int64.MaxValue;
            RangeLimitsInclusion = limitsInclusion;
        }

        /// <summary>
        /// Token name.
        /// </summary>
        public string TokenName { get; }
        /// <summary>
        /// The lower boundary of the range. If the value is null, the query is converted to a less-than-or-equal-to query.
        /// </summary>
        public Int64 From { get; }
        /// <summary>
        /// The upper boundary of the range. If the value is null, the query is converted to a greater-than-or-equal-to query.
        /// </summary>
        public Int64 To { get; }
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
            // The inclusion mode enters the hash, so [1,5] and (1,5) are different keys.
            return _hashBase ^ TokenName.GetHashCode(StringComparison.InvariantCultureIgnoreCase) ^ From.GetHashCode() ^ To.GetHashCode() ^ RangeLimitsInclusion.GetHashCode();
        }

        /// <summary>
        /// Tests if objects are equal.
        /// </summary>
        /// <param name="obj">Object for comparison.</param>
        /// <returns>True - objects are equal, False - objects are not equal.</returns>
        public override bool Equals(object obj)
        {
            NumberRangeQuery query = obj as NumberRangeQuery;
            if (query == null) { return false; }
            // A null bound equals an explicit MinValue or MaxValue bound, since both are stored
            // the same.
            return String.Equals(TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase) && From == query.From && To == query.To && RangeLimitsInclusion == query.RangeLimitsInclusion;
        }
    }
}
