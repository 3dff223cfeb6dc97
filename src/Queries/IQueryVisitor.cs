/*
 * Internal visitor over query nodes, with one Visit overload for each node type: grouping,
 * negation, token presence, text containment, typed equality and range checks, null checks,
 * AllwaysQuery and variables.
 */
namespace Cyriren.SearchEngine.Queries
{
    internal interface IQueryVisitor
    {
        void Visit(GroupQuery query);
        void Visit(NotQuery query);
        void Visit(HasTokenQuery query);
        void Visit(HasTokensQuery query);
        void Visit(ContainsTextQuery query);
        void Visit(DateTimeRangeQuery query);
        void Visit(NumberRangeQuery query);
        /// <summary>
        /// Equality nodes exist for Guid, number, string, DateTime and decimal, but range nodes
        /// exist only for DateTime, number and decimal.
        /// </summary>
        void Visit(GuidEqualsQuery query);
        void Visit(NumberEqualsQuery query);
        void Visit(StringEqualsQuery query);
        void Visit(DateTimeEqualsQuery query);
        void Visit(DecimalEqualsQuery query);
        void Visit(DecimalRangeQuery query);
        void Visit(IsNullQuery query);
        void Visit(AllwaysQuery query);
        void Visit(VariableQuery query);
    }
}
