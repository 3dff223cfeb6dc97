using System;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// Equality checking query (Int64 value).
    /// </summary>
    public sealed class NumberEqualsQuery : Query
    {
        private static readonly int _hashBase = Guid.NewGuid().GetHashCode();

        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        /// <param name="value">Value for identification.</param>
        public NumberEqualsQuery(string tokenName, Int64 value)
        {
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
            // The Int64 value is stored as given.
            Value = value;
        }

        /// <summary>
        /// Token name.
        /// </summary>
        public string TokenName { get; }
        /// <summary>
        /// Value for identification.
        /// </summary>
        public Int64 Value { get; }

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
            // The token name is hashed ignoring case, matching Equals.
            return _hashBase ^ TokenName.GetHashCode(StringComparison.InvariantCultureIgnoreCase) ^ Value.GetHashCode();
        }

        /// <summary>
        /// Tests if objects are equal.
        /// </summary>
        /// <param name="obj">Object for comparison.</param>
        /// <returns>True - objects are equal, False - objects are not equal.</returns>
        public override bool Equals(object obj)
        {
            NumberEqualsQuery query = obj as NumberEqualsQuery;
            if (query == null) { return false; }
            // Same name without regard to case and same Int64 value.
            return String.Equals(TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase) && Value == query.Value;
        }
    }
}
