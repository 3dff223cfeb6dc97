using System;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// Equality checking query (Decimal value).
    /// </summary>
    public sealed class DecimalEqualsQuery : Query
    {
        private static readonly int _hashBase = Guid.NewGuid().GetHashCode();

        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        /// <param name="value">Value for identification.</param>
        public DecimalEqualsQuery(string tokenName, decimal value)
        {
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
            Value = value;
        }
        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        /// <param name="value">Value for identification.</param>
        public DecimalEqualsQuery(string tokenName, double value)
        {
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
            // Converting a double to decimal throws OverflowException for NaN, infinity or values
            // beyond the decimal range.
            Value = (decimal)value;
        }
        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        /// <param name="value">Value for identification.</param>
        public DecimalEqualsQuery(string tokenName, float value)
        {
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
            // The float is converted to decimal as it is, with the precision it has.
            Value = (decimal)value;
        }

        /// <summary>
        /// Token name.
        /// </summary>
        public string TokenName { get; }
        /// <summary>
        /// Value for identification.
        /// </summary>
        public decimal Value { get; }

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
            // Decimal hash follows value, so 1.0m and 1.00m hash alike and are equal.
            return _hashBase ^ TokenName.GetHashCode(StringComparison.InvariantCultureIgnoreCase) ^ Value.GetHashCode();
        }

        /// <summary>
        /// Tests if objects are equal.
        /// </summary>
        /// <param name="obj">Object for comparison.</param>
        /// <returns>True - objects are equal, False - objects are not equal.</returns>
        public override bool Equals(object obj)
        {
            DecimalEqualsQuery query = obj as DecimalEqualsQuery;
            if (query == null) { return false; }
            // Equal values with different scale, such as 2.5m and 2.50m, make equal queries.
            return String.Equals(TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase) && Value == query.Value;
        }
    }
}
