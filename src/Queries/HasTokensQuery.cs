using System;
using System.Runtime.ExceptionServices;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// Checking the existence of a token in index.
    /// </summary>
    public sealed class HasTokensQuery : Query
    {
        /// <summary>
        /// Matches on the token name only, with no identifier or value.
        /// </summary>
        private static readonly int _hashBase = Guid.NewGuid().GetHashCode();
        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        public HasTokensQuery(string tokenName)
        {
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
        }

        /// <summary>
        /// Token name.
        /// </summary>
        public string TokenName { get; }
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
            // Hash comes only from the name, ignoring case, in line with Equals.
            return _hashBase ^ TokenName.GetHashCode(StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Tests if objects are equal.
        /// </summary>
        /// <param name="obj">Object for comparison.</param>
        /// <returns>True - objects are equal, False - objects are not equal.</returns>
        public override bool Equals(object obj)
        {
            HasTokensQuery query = obj as HasTokensQuery;
            if (query == null) { return false; }
            // Two queries on the same name in different case are the same query.
            return String.Equals(TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
