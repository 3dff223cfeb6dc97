using System;
using System.Runtime.ExceptionServices;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// Query checking the empty token (the token is set without a value).
    /// </summary>
    public sealed class IsNullQuery : Query
    {
        /// <summary>
        /// Matches a token that is present but holds no value.
        /// </summary>
        private static readonly int _hashBase = Guid.NewGuid().GetHashCode();



        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">Token name.</param>
        public IsNullQuery(string tokenName)
        {
            // The token name is required; null throws ArgumentNullException.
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
            // Hash comes only from the name, ignoring case.
            return _hashBase ^ TokenName.GetHashCode(StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Tests if objects are equal.
        /// </summary>
        /// <param name="obj">Object for comparison.</param>
        /// <returns>True - objects are equal, False - objects are not equal.</returns>
        public override bool Equals(object obj)
        {
            IsNullQuery query = obj as IsNullQuery;
            if (query == null) { return false; }
            // Equal whenever the names match without regard to case.
            return String.Equals(TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
