/*
 * Evaluates a query tree in memory against one document's token array. Each Visit handles one
 * query kind and writes its answer to Result. Group and Not nodes visit their children through
 * q.Visit(this) and read Result right after each call, because the next visit overwrites it. Leaf
 * queries scan the tokens and succeed on the first token whose name matches case-insensitively and
 * whose value satisfies the query. Variable queries throw, so variables must be resolved first,
 * and text queries go through CheckPattern.
 */
using Cyriren.SearchEngine.Queries;
using System;
using System.Linq;

namespace Cyriren.SearchEngine
{
    class DocumentChecker : IQueryVisitor
    {
        /// <summary>
        /// The document's tokens. A leaf visit stops at the first match and otherwise scans all of
        /// them.
        /// </summary>
        private readonly Api.Token[] _tokens;

        /// <summary>
        /// Answer of the most recently visited node. Callers read it after visiting the root query.
        /// </summary>
        public bool Result
        {
            get;
            private set;
        }

        public DocumentChecker(Api.Token[] tokens)
        {
            _tokens = tokens;
        }

        public void Visit(GroupQuery query)
        {
            // The query is cast to the subtype matching its Operator. Operators other than And and
            // Or throw NotSupportedException.
            switch (query.Operator)
            {
                case GroupOperator.And:
                    Visit((AndQuery)query);
                    break;
                case GroupOperator.Or:
                    Visit((OrQuery)query);
                    break;
                default:
                    throw new NotSupportedException();
            }

        }

        private void Visit(AndQuery query)
        {
            // Stops at the first false child, leaving Result false, and never visits the children
            // after it. If every child is true, or there are no children, Result becomes true.
            var count = query.Queries.Count;
            for (var i = 0; i < count; i++)
            {
                var q = query.Queries[i];
                q.Visit(this);
                if (!Result) return;
            }
            Result = true;
        }


        private void Visit(OrQuery query)
        {
            // prevResult starts true and becomes false once any child has been visited. An empty
            // OrQuery therefore yields true, a non-empty one with all children false yields false,
            // and the first true child returns at once.
            bool prevResult = true;
            var count = query.Queries.Count;
            for (var i = 0; i < count; i++)
            {
                var q = query.Queries[i];
                q.Visit(this);
                if (Result)
                    return;
                prevResult = false;
            }
            Result = prevResult;
        }


        public void Visit(NotQuery query)
        {
            query.Query.Visit(this);
            // Negates the child's answer, so a NotQuery over an empty AndQuery gives false.
            Result = !Result;
        }

        public void Visit(HasTokenQuery query)
        {
            var count = _tokens.Length;
            for (var i=0; i<count; i++)
            {
                var token = _tokens[i];
                // Compares the token's ValueId with query.TokenId, so value identifiers are
                // compared, not the values themselves.
                if (token.ValueId==query.TokenId && string.Equals(token.TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase))
                {
                    Result = true;
                    return;
                }
            }
            Result = false;
        }


        public void Visit(HasTokensQuery query)
        {
            var count = _tokens.Length;
            for (var i = 0; i < count; i++)
            {
                var token = _tokens[i];
                // True when any token has the name, whatever its value.
                if (string.Equals(token.TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase))
                {
                    Result = true;
                    return;
                }
            }
            Result = false;
        }


        public void Visit(ContainsTextQuery query)
        {
            var count = _tokens.Length;
            for (var i = 0; i < count; i++)
            {
                var token = _tokens[i];
                // The name and the pattern must both match on the same token, not on different
                // tokens.
                if (string.Equals(token.TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase) &&
                    CheckPattern(query.Pattern, token))
                {
                    Result = true;
                    return;
                }
            }
            Result = false;
        }


        public void Visit(DateTimeRangeQuery query)
        {
            var count = _tokens.Length;
            for (var i = 0; i < count; i++)
            {
                var token = _tokens[i];
                // Included includes both limits. LeftIncludedRightExcluded includes only From, and
                // LeftExcludedRightIncluded includes only To. Any other value excludes both.
                // Example: From=1, To=5, value 5 with LeftIncludedRightExcluded gives false.
                if (token.DateTimeValue.HasValue && string.Equals(token.TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase) &&
                    ((query.From < token.DateTimeValue.Value) ||
                       (query.From == token.DateTimeValue.Value && (query.RangeLimitsInclusion == RangeLimitsInclusion.Included || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded))) &&
                     ((query.To > token.DateTimeValue.Value) ||
                      (query.To == token.DateTimeValue.Value && (query.RangeLimitsInclusion == RangeLimitsInclusion.Included || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded))))
                {
                    Result = true;
                    return;
                }
            }
            Result = false;
        }


        public void Visit(NumberRangeQuery query)
        {
            var count = _tokens.Length;
            for (var i = 0; i < count; i++)
            {
                var token = _tokens[i];
                // Same bound rules as the DateTime range, applied to NumberValue. Tokens without a
                // number value never match.
                if (token.NumberValue.HasValue && string.Equals(token.TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase) &&
                    ((query.From < token.NumberValue.Value) ||
                       (query.From == token.NumberValue.Value && (query.RangeLimitsInclusion == RangeLimitsInclusion.Included || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded))) &&
                     ((query.To > token.NumberValue.Value) ||
                      (query.To == token.NumberValue.Value && (query.RangeLimitsInclusion == RangeLimitsInclusion.Included || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded))))
                {
                    Result = true;
                    return;
                }
            }
            Result = false;
        }


        public void Visit(GuidEqualsQuery query)
        {
            var count = _tokens.Length;
            for (var i = 0; i < count; i++)
            {
                var token = _tokens[i];
                // Tokens without a Guid value are skipped before the comparison.
                if (token.GuidValue.HasValue &&
                    token.GuidValue.Value == query.Value &&
                    string.Equals(token.TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase))
                {
                    Result = true;
                    return;
                }
            }
            Result = false;
        }


        public void Visit(NumberEqualsQuery query)
        {
            var count = _tokens.Length;
            for (var i = 0; i < count; i++)
            {
                var token = _tokens[i];
                if (token.NumberValue.HasValue &&
                    token.NumberValue.Value == query.Value &&
                    string.Equals(token.TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase))
                {
                    Result = true;
                    return;
                }
            }
            Result = false;
        }


        public void Visit(StringEqualsQuery query)
        {
            var count = _tokens.Length;
            for (var i = 0; i < count; i++)
            {
                var token = _tokens[i];
                // The null guard means a null query value never matches here, even against a null
                // token value. Otherwise both value and name compare ignoring case in invariant
                // culture, so "ABC" equals "abc".
                if (token.StringValue != null &&
                    string.Equals(token.StringValue, query.Value, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(token.TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase))
                {
                    Result = true;
                    return;
                }
            }
            Result = false;
        }


        public void Visit(DateTimeEqualsQuery query)
        {
            var count = _tokens.Length;
            for (var i = 0; i < count; i++)
            {
                var token = _tokens[i];
                if (token.DateTimeValue.HasValue &&
                    token.DateTimeValue.Value == query.Value &&
                    string.Equals(token.TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase))
                {
                    Result = true;
                    return;
                }
            }
            Result = false;
        }


        public void Visit(DecimalEqualsQuery query)
        {
            var count = _tokens.Length;
            for (var i = 0; i < count; i++)
            {
                var token = _tokens[i];
                if (token.DecimalValue.HasValue &&
                    token.DecimalValue.Value == query.Value &&
                    string.Equals(token.TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase))
                {
                    Result = true;
                    return;
                }
            }
            Result = false;
        }


        public void Visit(DecimalRangeQuery query)
        {
            var count = _tokens.Length;
            for (var i = 0; i < count; i++)
            {
                var token = _tokens[i];
                // Same bound rules as the DateTime range, applied to DecimalValue. Tokens without
                // a decimal value never match.
                if (token.DecimalValue.HasValue && string.Equals(token.TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase) &&
                    ((query.From < token.DecimalValue.Value) ||
                       (query.From == token.DecimalValue.Value && (query.RangeLimitsInclusion == RangeLimitsInclusion.Included || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded))) &&
                     ((query.To > token.DecimalValue.Value) ||
                      (query.To == token.DecimalValue.Value && (query.RangeLimitsInclusion == RangeLimitsInclusion.Included || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded))))
                {
                    Result = true;
                    return;
                }
            }
            Result = false;
        }

        public void Visit(IsNullQuery query)
        {
            // The id that a null string maps to, computed once per visit. A token counts as null
            // when its ValueId equals it.
            var nullIdValue = SearchEngine.GenerateValueId((string)null);
            var count = _tokens.Length;
            for (var i = 0; i < count; i++)
            {
                var token = _tokens[i];
                if (token.ValueId == nullIdValue && string.Equals(token.TokenName, query.TokenName, StringComparison.InvariantCultureIgnoreCase))
                {
                    Result = true;
                    return;
                }
            }
            Result = false;
        }



        public void Visit(AllwaysQuery query)
        {
            // Matches every document regardless of its tokens.
            Result = true;
        }


        public void Visit(VariableQuery query)
        {
            // A VariableQuery cannot be evaluated and always throws, so it must be replaced by a
            // concrete query before checking.
            throw new InvalidOperationException("Переменные должны быть зарезолвлены перед проверкой критерия");
        }


        /// <summary>
        /// A pattern that is null, empty, or made only of separators matches anything. Otherwise it
        /// first tries a phrase match on the token text, then falls back to word-prefix matching
        /// over the token's terms.
        /// </summary>
        static private bool CheckPattern(string pattern, Api.Token token)
        {
            if (string.IsNullOrEmpty(pattern))
                return true;

            // The split words are kept, because the term match below tests them one by one.
            var queryPattern = pattern.Split(Separators.Punctuation, StringSplitOptions.RemoveEmptyEntries);

            pattern = string.Join(" ", queryPattern);

            if (pattern == string.Empty)
                return true;

            // проверим строгое соответствие по одному из параметров токена

            {
                if (token.TextValue != null)
                {
                    var splittedToken = token.TextValue.Split(Separators.Punctuation, StringSplitOptions.RemoveEmptyEntries);
                    var tokenValue = $" {string.Join(" ", splittedToken)} ";
                    // The text is padded and the pattern is prefixed with a space, so a match must
                    // start at a word boundary. Text "red apple pie" becomes " red apple pie ":
                    // pattern "apple p" is found, "pple" is not.
                    var textSearchPattern = $" {pattern}";

                    // When TextValue is present, its phrase result is final, and neither
                    // StringValue nor Terms are consulted.
                    return tokenValue.IndexOf(textSearchPattern, 0, StringComparison.InvariantCultureIgnoreCase) >= 0;
                }

                // StringValue is used only when TextValue is null. A miss here falls through to
                // term matching instead of returning false.
                if (token.StringValue != null)
                {
                    var splittedToken = token.StringValue.Split(Separators.Punctuation, StringSplitOptions.RemoveEmptyEntries);
                    var tokenValue = $" {string.Join(" ", splittedToken)} ";
                    var textSearchPattern = $" {pattern}";

                    if (tokenValue.IndexOf(textSearchPattern, 0, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        return true;
                }
            }

            // With no phrase match and no terms, the pattern fails.
            if (token.Terms == null || token.Terms.Length == 0)
                return false;

            {
                // если строгого соответствия нет, то проверим каждый термин токена
                // потока запроса

                var termList = new System.Collections.Generic.List<string>();
                var tokenLength = token.Terms.Length;

                for (var i=0; i<tokenLength; i++)
                {
                    var term = token.Terms[i];

                    // Empty terms are skipped. The others are split by their SplitRule: Solid
                    // keeps the whole value, Spaces splits on Separators.Spaces, and any other
                    // rule splits on Separators.Punctuation.
                    if (string.IsNullOrEmpty(term.Value))
                        continue;

                    if (term.SplitRule == TermSplitRule.Solid)
                        termList.Add(term.Value);
                    else if (term.SplitRule == TermSplitRule.Spaces)
                        termList.AddRange(term.Value.Split(Separators.Spaces, StringSplitOptions.RemoveEmptyEntries));
                    else
                        termList.AddRange(term.Value.Split(Separators.Punctuation, StringSplitOptions.RemoveEmptyEntries));

                }

                var queryParthLength = queryPattern.Length;
                var termCount = termList.Count;

                // Every pattern word must be a case-insensitive prefix of at least one term. Word
                // order is ignored and several words may match the same term. Words "ap" and "pi"
                // against terms "apple" and "pie" give true; adding "x" gives false.
                for (var i = 0; i < queryParthLength; i++)
                {
                    var queryPatternPart = queryPattern[i];
                    var queryTermMatched = false;

                    for (var j = 0; j < termCount; j++)
                    {
                        if (termList[j].StartsWith(queryPatternPart, StringComparison.InvariantCultureIgnoreCase))
                        {
                            queryTermMatched = true;
                            break;
                        }
                    }

                    if (!queryTermMatched)
                        return false;
                }

                return true;
            }

        }
    }
}
