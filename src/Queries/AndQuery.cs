using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// Query that requires the fulfillment of all queries contained in it.
    /// </summary>
    public sealed class AndQuery : GroupQuery
    {
        private static readonly int _hashBase = Guid.NewGuid().GetHashCode();
        /// <summary>
        /// Constructor creates a query from an array of queries combined by the AND operator.
        /// </summary>
        /// <param name="queries">An array of queries.</param>
        public AndQuery(params Query[] queries) : base(queries)
        {
        }

        /// <summary>
        /// Constructor creates a query from an enumeration of queries combined by the AND operator.
        /// </summary>
        /// <param name="queries">An enumeration of queries.</param>
        public AndQuery(IEnumerable<Query> queries) : base(queries)
        {
        }

        /// <summary>
        /// Group operator.
        /// </summary>
        public override GroupOperator Operator { get { return GroupOperator.And; } }

        /// <summary>
        /// Hash for using as a key.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // XOR makes the hash independent of child order, matching Equals; a pair of equal
            // children cancels out, though GroupQuery removes duplicates first.
            int result = _hashBase;
            foreach (var query in Queries)
            {
                result = result ^ query.GetHashCode();
            }
            return result;
        }

        /// <summary>
        /// Tests if objects are equal.
        /// </summary>
        /// <param name="obj">Object for comparison.</param>
        /// <returns>True - objects are equal, False - objects are not equal.</returns>
        public override bool Equals(object obj)
        {
            AndQuery query = obj as AndQuery;
            if (query == null) return false;
            if (Queries.Count != query.Queries.Count) return false;
            // Each child must match a distinct item of the other list, so equality ignores order
            // but counts repeats.
            var list = new List<Query>(query.Queries);
            foreach (var thisQuery in Queries)
            {
                if (!list.Remove(thisQuery)) //thisQuery not found
                {
                    return false;
                }
            }
            return true;
        }
    }
}
