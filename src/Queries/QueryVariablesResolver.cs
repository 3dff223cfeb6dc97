/*
 * Rewrites a query tree by visiting it and leaving the rewritten query in Result, which each Visit
 * overwrites and the parent reads right after visiting a child. Leaf queries come back as the same
 * instances, NotQuery and GroupQuery are rebuilt with the Query operators !, & and |, and each
 * VariableQuery is replaced by what its definition in the token list resolves to. Callers visit
 * the root, then read Result.
 */
using System;

namespace Cyriren.SearchEngine.Queries
{
    /// <summary>
    /// Utility that replaces all variable queries (VariableQuery) by corresponding queries.
    /// If the variable is described one or more times, the first variable in the collection is used.
    /// If the token or the variable is not described, an exception is thrown.
    /// If the variable resolves to nothing, AllwaysQuery is used.
    /// </summary>
    class QueryVariablesResolver : IQueryVisitor
    {
        private readonly TokenDefinitionList _tokenDefinitions;

        public QueryVariablesResolver(TokenDefinitionList tokenDefinitions)
        {
            _tokenDefinitions = tokenDefinitions;
        }

        internal Query Result { get; set; }

        /// <summary>
        /// Children are folded left to right: for [A, V, B] with V resolving to R, the result is (A
        /// &amp; R) &amp; B. An empty group leaves Result null.
        /// </summary>
        public void Visit(GroupQuery query)
        {
            bool isFirst = true;
            Query result = null;
            foreach (var q in query.Queries)
            {
                q.Visit(this);
                // The first child's result seeds the fold, because there is nothing yet to combine
                // it with.
                if (isFirst)
                {
                    result = Result;
                    isFirst = false;
                    continue;
                }
                if (query.Operator == GroupOperator.And)
                {
                    result = result & Result;
                }
                else if (query.Operator == GroupOperator.Or)
                {
                    result = result | Result;
                }
                else { throw new NotSupportedException(); }
            }
            Result = result;
        }

        public void Visit(NotQuery query)
        {
            query.Query.Visit(this);
            // Result now holds the resolved inner query, so the negation wraps the substituted
            // form.
            Result = !Result;
        }

        public void Visit(HasTokenQuery query)
        {
            Result = query;
        }

        public void Visit(HasTokensQuery query)
        {
            Result = query;
        }

        public void Visit(ContainsTextQuery query)
        {
            Result = query;
        }

        public void Visit(DateTimeRangeQuery query)
        {
            Result = query;
        }

        public void Visit(NumberRangeQuery query)
        {
            Result = query;
        }

        public void Visit(GuidEqualsQuery query)
        {
            Result = query;
        }

        public void Visit(NumberEqualsQuery query)
        {
            Result = query;
        }

        public void Visit(StringEqualsQuery query)
        {
            Result = query;
        }

        public void Visit(DateTimeEqualsQuery query)
        {
            Result = query;
        }

        public void Visit(DecimalEqualsQuery query)
        {
            Result = query;
        }

        public void Visit(DecimalRangeQuery query)
        {
            Result = query;
        }

        public void Visit(IsNullQuery query)
        {
            Result = query;
        }

        public void Visit(AllwaysQuery query)
        {
            Result = query;
        }

        public void Visit(VariableQuery query)
        {
            // Token names are lowered before the lookup; a null TokenName passes null as the key.
            var tokenDefinition = _tokenDefinitions[query.TokenName?.ToLower()];
            if (tokenDefinition == null)
            {
                throw new Exception("Неизвестное название токена " + query.TokenName);
            }
            var variableDefinition = tokenDefinition.Variables[query.Variable];
            if (variableDefinition == null)
            {
                throw new Exception("Неизвестное название переменной " + query.Variable);
            }
            // The resolved query is not visited again, so it must already be free of variables; a
            // null result becomes AllwaysQuery.
            var resultQuery = variableDefinition.Resolve();
            if (resultQuery == null)
            {
                resultQuery = Query.AllwaysQuery;
            }
            // Rejects any resolved query whose text form contains '~', which the message ties to a
            // criterion that still holds a variable.
            if (resultQuery.ToString().Contains('~'))
            {
                throw new Exception("Неудачная попытка конвертации запроса с переменной " + query.Variable + ".\r\nПри конвертации критерия с переменной должен возвращаться критерий без переменных.");
            }
            Result = resultQuery;
        }
    }
}
