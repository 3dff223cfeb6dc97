using System;
using System.Runtime.ExceptionServices;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// Checking the existence of a token in index.
    /// </summary>
    public sealed class HasTokenQuery : Query
    {
        /// <summary>
        /// Matches one token by name together with its identifier.
        /// </summary>
        private static readonly int _hashBase = Guid.NewGuid().GetHashCode();
        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        /// <param name="tokenId">Token identifier.</param>
        public HasTokenQuery(string tokenName, long tokenId)
        {
            // The identifier is set first, but the name is still checked, so a null name throws
            // before the object exists.
            TokenId = tokenId;
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
        }

        /// <summary>
        /// Token name.
        /// </summary>
        public string TokenName { get; }

        /// <summary>
        /// Token identifier.
        /// </summary>
        public long TokenId { get; }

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
            // The token name is hashed ignoring case, so names that differ only in case give the
            // same hash.
            return _hashBase ^ TokenName.GetHashCode(StringComparison.InvariantCultureIgnoreCase) ^ TokenId.GetHashCode();
        }

        /// <summary>
        /// Tests if objects are equal.
        /// </summary>
        /// <param name="obj">Object for comparison.</param>
        /// <returns>True - objects are equal, False - objects are not equal.</returns>
        public override bool Equals(object obj)
        {
            HasTokenQuery query = obj as HasTokenQuery;
            if (query == null) { return false; }
            // Equal only when the name matches without regard to case and the identifiers are
            // equal.
            return String.Equals(TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase) && TokenId == query.TokenId;
        }
    }
}
