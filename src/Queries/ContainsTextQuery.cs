using System;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// SQL-like analog of verification sentence "LIKE '%pattern%'"
    /// </summary>
    public sealed class ContainsTextQuery : Query
    {
        private static readonly int _hashBase = Guid.NewGuid().GetHashCode();

        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="tokenName">String token name.</param>
        /// <param name="pattern">Text pattern.</param>
        public ContainsTextQuery(string tokenName, string pattern)
        {
            TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
            Pattern = pattern ?? throw new ArgumentNullException(nameof(pattern));
        }

        /// <summary>
        /// Token name.
        /// </summary>
        public string TokenName { get; }

        /// <summary>
        /// Text pattern.
        /// </summary>
        public string Pattern { get; }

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
            // Hashing and Equals both use the invariant culture ignoring case.
            return _hashBase ^ TokenName.GetHashCode(StringComparison.InvariantCultureIgnoreCase) ^ Pattern.GetHashCode(StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Tests if objects are equal.
        /// </summary>
        /// <param name="obj">Object for comparison.</param>
        /// <returns>True - objects are equal, False - objects are not equal.</returns>
        public override bool Equals(object obj)
        {
            ContainsTextQuery query = obj as ContainsTextQuery;
            if (query == null) { return false; }
            // The pattern is compared without regard to case, so "ABC" and "abc" are the same
            // query.
            return String.Equals(TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase) && String.Equals(Pattern, query.Pattern, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
