using System;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// Equality checking query (Guid value).
    /// </summary>
    public sealed class GuidEqualsQuery : Query
    {
        private static readonly int _hashBase = Guid.NewGuid().GetHashCode();

        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        /// <param name="value">Value for identification.</param>
        public GuidEqualsQuery(string tokenName, Guid value)
        {
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
            Value = value;
        }

        /// <summary>
        /// Token name.
        /// </summary>
        public string TokenName { get; }
        /// <summary>
        /// Value for identification.
        /// </summary>
        public Guid Value { get; }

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
            // The Guid value and the token name both enter the hash; the name ignores case.
            return _hashBase ^ TokenName.GetHashCode(StringComparison.InvariantCultureIgnoreCase) ^ Value.GetHashCode();
        }

        /// <summary>
        /// Tests if objects are equal.
        /// </summary>
        /// <param name="obj">Object for comparison.</param>
        /// <returns>True - objects are equal, False - objects are not equal.</returns>
        public override bool Equals(object obj)
        {
            GuidEqualsQuery query = obj as GuidEqualsQuery;
            if (query == null) { return false; }
            return String.Equals(TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase) && Value == query.Value;
        }
    }
}
