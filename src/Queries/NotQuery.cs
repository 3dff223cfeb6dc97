using System;
using System.Runtime.ExceptionServices;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// Inversion query that combines with the AND operator.
    /// </summary>
    public sealed class NotQuery : Query
    {
        /// <summary>
        /// Constructor creates a query with the specified parameters.
        /// </summary>
        /// <param name="query">Query to inversion.</param>
        public NotQuery(Query query)
        {
            // A null inner query becomes AllwaysQuery, so NotQuery(null) negates everything.
            Query = query ?? Query.AllwaysQuery;
        }

        private static readonly int _hashBase = Guid.NewGuid().GetHashCode();

        /// <summary>
        /// Query to inversion
        /// </summary>
        public Query Query { get; }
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
            // Hash follows the inner query, so two negations of equal queries collide and compare
            // equal.
            return _hashBase ^ Query.GetHashCode();
        }

        /// <summary>
        /// Tests if objects are equal.
        /// </summary>
        /// <param name="obj">Object for comparison.</param>
        /// <returns>True - objects are equal, False - objects are not equal.</returns>
        public override bool Equals(object obj)
        {
            NotQuery query = obj as NotQuery;
            if (query == null) { return false; }
            // Equality is passed to the inner query's own Equals.
            return Query.Equals(query.Query);
        }
    }
}
