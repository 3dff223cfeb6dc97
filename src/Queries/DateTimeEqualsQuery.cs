using System;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// Equality checking query (DateTime value).
    /// </summary>
    public sealed class DateTimeEqualsQuery : Query
    {
        private static readonly int _hashBase = Guid.NewGuid().GetHashCode();

        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        /// <param name="value">Value for identification.</param>
        public DateTimeEqualsQuery(string tokenName, DateTime value)
        {
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
            Value = value;
        }

        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        /// <param name="value">Value for identification.</param>
        public DateTimeEqualsQuery(string tokenName, DateOnly value)
        {
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
            // A DateOnly becomes midnight of that day, so it equals only DateTime values with a
            // zero time of day.
            Value = value.ToDateTime(TimeOnly.MinValue);
        }

        /// <summary>
        /// Token name.
        /// </summary>
        public string TokenName { get; }
        /// <summary>
        /// Value for identification.
        /// </summary>
        public DateTime Value { get; }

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
            // The token name is hashed ignoring case, matching the case-insensitive comparison in
            // Equals.
            return _hashBase ^ TokenName.GetHashCode(StringComparison.InvariantCultureIgnoreCase) ^ Value.GetHashCode();
        }

        /// <summary>
        /// Tests if objects are equal.
        /// </summary>
        /// <param name="obj">Object for comparison.</param>
        /// <returns>True - objects are equal, False - objects are not equal.</returns>
        public override bool Equals(object obj)
        {
            DateTimeEqualsQuery query = obj as DateTimeEqualsQuery;
            if (query == null) { return false; }
            // DateTime equality compares ticks only, so two values that differ only in Kind are
            // equal.
            return String.Equals(TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase) && Value == query.Value;
        }
    }
}
