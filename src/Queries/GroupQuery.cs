using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// The query combines other queries ("AndQuery" and "OrQuery"
    /// </summary>
    public abstract class GroupQuery : Query
    {
        /// <summary>
        /// Constructor creates a query from an enumeration of queries combined by the group operator.
        /// </summary>
        /// <param name="queries">An enumeration of queries.</param>
        internal GroupQuery(IEnumerable<Query> queries)
        {
            // Children are flattened and deduplicated once here and then kept read-only.
            Queries = new ReadOnlyCollection<Query>(Optimize(queries));
        }

        /// <summary>
        /// Group operator.
        /// </summary>
        public abstract GroupOperator Operator { get; }

        private List<Query> Optimize(IEnumerable<Query> queries)
        {
            // A null enumeration gives an empty group.
            if (queries == null) { queries = Array.Empty<Query>(); }
            List<Query> queriesResult = new List<Query>();
            foreach (Query q in queries)
            {
                // Null children are skipped.
                if (q == null) { continue; }
                // A child group with the same operator is merged in, so And(a, And(b, c)) becomes
                // And(a, b, c).
                if (q is GroupQuery g && this.Operator == g.Operator)
                {
                    foreach (Query qi in g.Queries)
                    {
                        // Duplicates are dropped by Equals, so And(a, a) keeps a single a.
                        if (!queriesResult.Contains(qi)) { queriesResult.Add(qi); }
                    }
                }
                else
                {
                    if (!queriesResult.Contains(q)) { queriesResult.Add(q); }
                }
            }
            return queriesResult;
        }

        /// <summary>
        /// List of combined queries.
        /// </summary>
        public IReadOnlyList<Query> Queries { get; }

        internal sealed override void Visit(IQueryVisitor builder)
        {
            builder.Visit(this);
        }
    }
}
