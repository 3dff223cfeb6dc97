/*
 * Query that matches everything; every instance equals every other, so the shared Instance can
 * stand in for any of them.
 */
using System;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// Query that always returns a positive resul.
    /// </summary>
    public sealed class AllwaysQuery : Query
    {
        /// <summary>
        /// Random per process, so hash codes differ between runs; all instances return it, matching
        /// Equals.
        /// </summary>
        private static readonly int _hashBase = Guid.NewGuid().GetHashCode();
        internal static readonly AllwaysQuery Instance = new AllwaysQuery();

        public AllwaysQuery() { }

        internal override void Visit(IQueryVisitor builder)
        {
            builder.Visit(this);
        }

        public override int GetHashCode()
        {
            return _hashBase;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is AllwaysQuery)) return false;
            return true;
        }
    }
}
