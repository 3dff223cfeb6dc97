/*
 * Defines the base of the query tree and the fluent API that builds it: QueryableDocument and
 * QueryableToken turn comparisons and method calls into leaf queries, and the &, | and ! operators
 * join them into AND, OR and NOT nodes. Build hands a fresh QueryableDocument to a caller's
 * lambda, while Parse builds a tree from text instead. TransformToSimpleAndGroupsQuery rewrites a
 * tree into an AND of groups, each group being a leaf, a negated leaf or an OR of those, by
 * pushing negations down and distributing ORs over ANDs. ToString walks the tree with a visitor
 * that renders it back into an expression string.
 */
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine;

public abstract class Query
{
    /// <summary>
    /// The internal constructor keeps subclassing inside the assembly, so the node kinds tested by
    /// the transform methods below are the ones this code knows about.
    /// </summary>
    internal Query() { }

    public static Query Parse(string expression) => QueryParser.Parse(expression);
    
    
    /// <summary>
    /// Each node reports itself to the visitor; ToString relies on this to render the tree.
    /// </summary>
    internal abstract void Visit(IQueryVisitor builder);
    
    /// <summary>
    /// Each pass rewrites only the top node, and the loop repeats until the result is in group form
    /// or is one of the two constants. For example, !(a &amp; b) goes through TransformNotQuery to
    /// !a | !b, which is a simple OR, so the loop stops after one pass.
    /// </summary>
    public static Query TransformToSimpleAndGroupsQuery(Query query)
    {
        // A null query is treated the same as the always-match query.
        if (query == null || query is Queries.AllwaysQuery)
            return AllwaysQuery;
        
        while (true)
        {
            // Stop conditions: already grouped, always-match, or never-match expressed as NOT over
            // always-match.
            if (IsAndOrGroupsQuery(query) || query is Queries.AllwaysQuery || query is NotQuery { Query: Queries.AllwaysQuery })
                break;
            
            if (query is NotQuery nq)
                query = TransformNotQuery(nq);
            else if (query is OrQuery oq)
                query = TransformOrQuery(oq);
            else if (query is AndQuery aq)
                query = TransformAndQuery(aq);
            else
                throw new InvalidOperationException();
        }
        
        return query;
    }

    /// <summary>
    /// Always-match members are skipped; when every member was one, the AND is the always-match
    /// query.
    /// </summary>
    private static Query TransformAndQuery(AndQuery andQuery)
    {
        // Starting from null lets the & and | operators treat the first member as the whole
        // result.
        Query? result = null;
        foreach (var q in andQuery.Queries)
        {
            // Members already in group form are joined as they are; operator & may merge two
            // open-ended ranges on the same token into one range here.
            if (IsSimpleQuery(q) || IsSimpleNotQuery(q) || IsSimpleOrQuery(q))
                result &= q;
            else if (q is Queries.AllwaysQuery)
                continue;
            else if (q is NotQuery nq)
            {
                // A NOT over always-match never matches, so the whole AND can never match and the
                // remaining members are not examined.
                if (nq.Query is Queries.AllwaysQuery)
                    return new NotQuery(new Queries.AllwaysQuery());
                // The negation is pushed down by De Morgan's law before it is joined.
                result &= TransformNotQuery(nq);
            }
            else if (q is OrQuery oq)
                result &= TransformOrQuery(oq);
            else
                throw new InvalidOperationException();
        }
        // Null here means the list was empty or held only always-match members.
        return result ?? AllwaysQuery;
    }
    
    /// <summary>
    /// One always-match member makes the whole OR always match, and never-match members are
    /// dropped; when every member was one, the OR is the never-match query.
    /// </summary>
    private static Query TransformOrQuery(OrQuery orQuery)
    {
        Query? result = null;
        for (int i = 0; i < orQuery.Queries.Count; ++i)
        {
            var q = orQuery.Queries[i];
            
            if (IsSimpleQuery(q) || IsSimpleNotQuery(q) || IsSimpleOrQuery(q))
                result |= q;
            else if (q is Queries.AllwaysQuery)
                return new Queries.AllwaysQuery();
            else if (q is NotQuery nq)
            {
                if (nq.Query is Queries.AllwaysQuery)
                    continue;
                
                result |= TransformNotQuery(nq);
            }
            else if (q is AndQuery aq)
            {
                // An AND that is not yet in group form is rewritten and ORed in; the result is
                // then no longer a simple OR, so the outer loop makes another pass over it.
                if (!IsAndOrGroupsQuery(aq))
                {
                    result |= TransformAndQuery(aq);
                    continue;
                }
                
                // A group in last place has no following member to pair with, so it is placed
                // ahead of the accumulated result, leaving the pairing to a later pass of the
                // outer loop.
                if (i == orQuery.Queries.Count - 1)
                {
                    result = q | result;
                    continue;
                }
                
                // The following member is consumed by the distribution below, so the loop skips
                // it.
                ++i;
                
                var next = orQuery.Queries[i];
                // Distributes the next member over the group: with members [a & b, c] this yields
                // (a | c) & (b | c). If c is itself compound, those ORs are not simple and later
                // passes keep rewriting.
                result |= new AndQuery(aq.Queries.Select(x =>
                {
                    return new OrQuery(x, next);
                }));
            }
            else
                throw new InvalidOperationException();
        }
        
        // An empty OR, or one whose members were all never-match, becomes never-match, written as
        // NOT over always-match.
        return result ?? new NotQuery(new Queries.AllwaysQuery());
    }
    
    /// <summary>
    /// Applies De Morgan's law one level down: !(a &amp; b) becomes !a | !b. Because operator !
    /// strips a double negation, !(!a &amp; b) becomes a | !b. Callers filter out NOT over a leaf
    /// and NOT over always-match before calling, so only NOT over AND or OR is expected.
    /// </summary>
    private static Query TransformNotQuery(NotQuery notQuery)
    {
        if (notQuery.Query is AndQuery and)
            return new OrQuery(and.Queries.Select(x => !x));
        
        if (notQuery.Query is OrQuery or)
            return new AndQuery(or.Queries.Select(x => !x));
        
        throw new InvalidOperationException();
    }
    
    /// <summary>
    /// Recognises the target form: a leaf, a negated leaf, a simple OR, or an AND whose members are
    /// all one of those. Null also counts as done.
    /// </summary>
    private static bool IsAndOrGroupsQuery(Query query)
    {
        if (query == null)
            return true;

        if (IsSimpleOrQuery(query))
            return true;
        if (IsSimpleQuery(query))
            return true;
        if (IsSimpleNotQuery(query))
            return true;
            
        if (query is not AndQuery andQuery)
            return false;
        
        foreach (var q in andQuery.Queries)
        {
            if (!IsSimpleOrQuery(q) && !IsSimpleQuery(q) && !IsSimpleNotQuery(q))
                return false;
        }
        
        return true;
    }

    /// <summary>
    /// An OR whose members are all leaves or negated leaves; an OR with no members also passes,
    /// since the loop never runs.
    /// </summary>
    private static bool IsSimpleOrQuery(Query query)
    {
        if (query is not OrQuery orQuery)
            return false;
        
        foreach (var q in orQuery.Queries)
        {
            if (!IsSimpleQuery(q) && !IsSimpleNotQuery(q))
                return false;
        }
        
        return true;
    }
    
    private static bool IsSimpleNotQuery(Query query)
    {
        if (query is not NotQuery notQuery)
            return false;
        if (!IsSimpleQuery(notQuery.Query))
            return false;
        
        return true;
    }
    
    /// <summary>
    /// A leaf is any node that is not one of the four structural kinds.
    /// </summary>
    private static bool IsSimpleQuery(Query query)
    {
        return query is not (OrQuery or AndQuery or NotQuery or Queries.AllwaysQuery);
    }

    /// <summary>
    /// Returns one shared instance rather than creating a new node.
    /// </summary>
    public static Query AllwaysQuery => Queries.AllwaysQuery.Instance;
    
    /// <summary>
    /// Null acts as the identity, so the transforms can accumulate with &amp;= from a null start;
    /// only two nulls give null.
    /// </summary>
    public static Query? operator &(Query? x, Query? y)
    {
        if (x == null && y == null)
            return null;
        
        if (x == null)
            return y;
        
        if (y == null)
            return x;
        
        // Two ranges on the same token, one unbounded above (To is MaxValue) and one unbounded
        // below (From is MinValue), merge into one range. For example, [5, decimal.MaxValue] &
        // [decimal.MinValue, 10] becomes [5, 10], taking its lower bound from the first range and
        // its upper bound from the second.
        if (x is DecimalRangeQuery dr1 && y is DecimalRangeQuery dr2)
        {
            if (dr1.TokenName == dr2.TokenName)
            {
                if (dr1.To == decimal.MaxValue && dr2.From == decimal.MinValue)
                    return new DecimalRangeQuery(dr1.TokenName, dr1.From, dr2.To, MergeInclusion(dr1.RangeLimitsInclusion, dr2.RangeLimitsInclusion));
                if (dr2.To == decimal.MaxValue && dr1.From == decimal.MinValue)
                    return new DecimalRangeQuery(dr2.TokenName, dr2.From, dr1.To, MergeInclusion(dr2.RangeLimitsInclusion, dr1.RangeLimitsInclusion));
            }
        }

        if (x is DateTimeRangeQuery dtr1 && y is DateTimeRangeQuery dtr2)
        {
            if (dtr1.TokenName == dtr2.TokenName)
            {
                if (dtr1.To == DateTime.MaxValue && dtr2.From == DateTime.MinValue)
                    return new DateTimeRangeQuery(dtr1.TokenName, dtr1.From, dtr2.To, MergeInclusion(dtr1.RangeLimitsInclusion, dtr2.RangeLimitsInclusion));
                if (dtr2.To == DateTime.MaxValue && dtr1.From == DateTime.MinValue)
                    return new DateTimeRangeQuery(dtr2.TokenName, dtr2.From, dtr1.To, MergeInclusion(dtr2.RangeLimitsInclusion, dtr1.RangeLimitsInclusion));
            }
        }
        
        if (x is NumberRangeQuery nr1 && y is NumberRangeQuery nr2)
        {
            if (nr1.TokenName == nr2.TokenName)
            {
                if (nr1.To == long.MaxValue && nr2.From == long.MinValue)
                    return new NumberRangeQuery(nr1.TokenName, nr1.From, nr2.To, MergeInclusion(nr1.RangeLimitsInclusion, nr2.RangeLimitsInclusion));
                if (nr2.To == long.MaxValue && nr1.From == long.MinValue)
                    return new NumberRangeQuery(nr2.TokenName, nr2.From, nr1.To, MergeInclusion(nr2.RangeLimitsInclusion, nr1.RangeLimitsInclusion));
            }
        }
        
        // Mixed decimal and long ranges merge into a decimal range; the long bound converts
        // implicitly to decimal.
        if (x is DecimalRangeQuery dr3 && y is NumberRangeQuery nr3)
        {
            if (dr3.TokenName == nr3.TokenName)
            {
                if (dr3.To == decimal.MaxValue && nr3.From == long.MinValue)
                    return new DecimalRangeQuery(dr3.TokenName, dr3.From, nr3.To, MergeInclusion(dr3.RangeLimitsInclusion, nr3.RangeLimitsInclusion));
                if (nr3.To == long.MaxValue && dr3.From == decimal.MinValue)
                    return new DecimalRangeQuery(dr3.TokenName, nr3.From, dr3.To, MergeInclusion(nr3.RangeLimitsInclusion, dr3.RangeLimitsInclusion));
            }
        }
        
        if (x is NumberRangeQuery nr4 && y is DecimalRangeQuery dr4)
        {
            if (nr4.TokenName == dr4.TokenName)
            {
                if (nr4.To == long.MaxValue && dr4.From == decimal.MinValue)
                    return new DecimalRangeQuery(nr4.TokenName, nr4.From, dr4.To, MergeInclusion(nr4.RangeLimitsInclusion, dr4.RangeLimitsInclusion));
                if (dr4.To == decimal.MaxValue && nr4.From == long.MinValue)
                    return new DecimalRangeQuery(nr4.TokenName, dr4.From, nr4.To, MergeInclusion(dr4.RangeLimitsInclusion, nr4.RangeLimitsInclusion));
            }
        }
        
        // Any pair that cannot be merged becomes a two-member AND.
        return new AndQuery(x, y);
    }

    /// <summary>
    /// The lower-bounded range supplies the left-end exclusion and the upper-bounded range supplies
    /// the right-end exclusion. For example, merging Excluded (from x &gt; 5) with Included (from x
    /// &lt;= 10) gives LeftExcludedRightIncluded.
    /// </summary>
    private static RangeLimitsInclusion MergeInclusion(RangeLimitsInclusion from, RangeLimitsInclusion to)
    {
        var isLeftExcluded = from == RangeLimitsInclusion.Excluded || from == RangeLimitsInclusion.LeftExcludedRightIncluded;
        var isRightExcluded = to == RangeLimitsInclusion.Excluded || to == RangeLimitsInclusion.LeftIncludedRightExcluded;
        
        if (isLeftExcluded && isRightExcluded)
            return RangeLimitsInclusion.Excluded;
        if (!isLeftExcluded && !isRightExcluded)
            return RangeLimitsInclusion.Included;
        if (isLeftExcluded)
            return RangeLimitsInclusion.LeftExcludedRightIncluded;
        
        return RangeLimitsInclusion.LeftIncludedRightExcluded;
    }

    /// <summary>
    /// Same null rules as operator &amp;; OR never merges ranges.
    /// </summary>
    public static Query? operator |(Query? x, Query? y)
    {
        if (x == null && y == null)
            return null;
        
        if (x == null)
            return y;
        
        if (y == null)
            return x;
        
        return new OrQuery(x, y);
    }
    
    /// <summary>
    /// Negating a NOT returns its inner query instead of nesting, so !!a is a again.
    /// </summary>
    public static Query? operator !(Query? x)
    {
        if (x == null)
            return null;
        
        if (x is NotQuery q)
            return q.Query;
        
        return new NotQuery(x);
    }
    
    /// <summary>
    /// Builds a nested <see cref="Query"/> to filter documents. You can then pass the query to the
    /// search engine to query for documents. Queries are cached on the database level, so the same query
    /// being built multiple times still utilizes the same underlying cache.
    /// Built queries can also be chained to form more complex queries <see cref="Query"/>
    /// </summary>
    /// <code><![CDATA[
    /// var q = Query.Build(documents => 
    ///     documents["font"].ValueEquals("Arial") &&
    ///     (
    ///         documents["color"].ValueEquals("red") ||
    ///         (
    ///             documents["color"].ValueIsNull() &&
    ///             documents["background"].ValueEquals("red")
    ///         )
    ///     ) &&
    ///     documents["thickness"] > 10 
    /// );
    /// 
    /// var q2 = Query.Build(documents =>
    ///     q && documents["color"].ValueEquals("white") 
    /// );
    /// 
    /// var found = engine.QueryDocuments(q2).ToList();
    /// ]]></code>
    public static Query? Build(Func<QueryableDocument, Query?>? setupQuery)
    {
        // A null delegate yields a null query, which TransformToSimpleAndGroupsQuery later treats
        // as always-match.
        if (setupQuery == null)
            return null;

        return setupQuery(new QueryableDocument());
    }

    public sealed class QueryableDocument
    {
        /// <summary>
        /// Matches every document; useful as a neutral start inside a Build lambda.
        /// </summary>
        public Query Any => Query.AllwaysQuery;
        
        internal QueryableDocument() { }
        
        /// <summary>
        /// Each access creates a new token object that holds only the name.
        /// </summary>
        public QueryableToken this[string name] => new QueryableToken(name);
    }
    
    public sealed class QueryableTokenId
    {
        public string TokenName { get; }
    
        internal QueryableTokenId(string tokenName)
        {
            TokenName = tokenName;
        }

        /// <summary>
        /// These operators build queries instead of comparing, and C# requires == and != to be
        /// declared as a pair.
        /// </summary>
        public static Query operator ==(QueryableTokenId qt, long value) => 
            new HasTokenQuery(qt.TokenName, value);

        public static Query operator !=(QueryableTokenId qt, long value) => 
            !new HasTokenQuery(qt.TokenName, value);
        
        /// <summary>
        /// Keeps object's reference equality, since == on this type no longer compares instances.
        /// </summary>
        public override bool Equals(object? obj) => base.Equals(obj);
        public override int GetHashCode() => base.GetHashCode();
    }
    
    public sealed class QueryableToken
    {
        public string TokenName { get; }

        public QueryableTokenId TokenId => new QueryableTokenId(TokenName);
        
        internal QueryableToken(string tokenName)
        {
            TokenName = tokenName;
        }
        
        public Query HasTokenWithId(long tokenId) => new HasTokenQuery(TokenName, tokenId);
        
        public Query FitToVariable(string variableName) => new VariableQuery(TokenName, variableName);
        
        public Query Any() => new HasTokensQuery(TokenName);
        
        public Query ContainsText(string text) => new ContainsTextQuery(TokenName, text);
        
        /// <summary>
        /// Booleans are stored as numbers, so ValueEquals(true) is the same query as
        /// ValueEquals(1).
        /// </summary>
        public Query ValueEquals(bool value) => ValueEquals(value ? 1 : 0);
        
        public Query ValueEquals(Guid value) => new GuidEqualsQuery(TokenName, value);
        
        public Query ValueEquals(long value) => new NumberEqualsQuery(TokenName, value);
        
        public Query ValueEquals(DateTime value) => new DateTimeEqualsQuery(TokenName, value);
        
        public Query ValueEquals(DateOnly value) => new DateTimeEqualsQuery(TokenName, value); 

        /// <summary>
        /// A null string is routed to the null check instead of a string comparison.
        /// </summary>
        public Query ValueEquals(string? value)
        {
            if (value == null)
                return ValueIsNull();
            
            return new StringEqualsQuery(TokenName, value);
        }
        
        public Query ValueEquals(decimal value) => new DecimalEqualsQuery(TokenName, value);
        
        /// <summary>
        /// One inclusion setting covers both ends; the default includes both limits.
        /// </summary>
        public Query ValueInRange(long? start, long? stop, RangeLimitsInclusion limitsInclusion = RangeLimitsInclusion.Included) => 
            new NumberRangeQuery(TokenName, start, stop, limitsInclusion);        

        public Query ValueInRange(decimal? start, decimal? stop, RangeLimitsInclusion limitsInclusion = RangeLimitsInclusion.Included) => 
            new DecimalRangeQuery(TokenName, start, stop, limitsInclusion);
        
        public Query ValueInRange(double? start, double? stop, RangeLimitsInclusion limitsInclusion = RangeLimitsInclusion.Included) => 
            new DecimalRangeQuery(TokenName, start, stop, limitsInclusion);
        
        public Query ValueInRange(float? start, float? stop, RangeLimitsInclusion limitsInclusion = RangeLimitsInclusion.Included) => 
            new DecimalRangeQuery(TokenName, start, stop, limitsInclusion);
        
        
        public Query ValueInRange(DateTime? start, DateTime? stop, RangeLimitsInclusion limitsInclusion = RangeLimitsInclusion.Included) => 
            new DateTimeRangeQuery(TokenName, start, stop, limitsInclusion); 

        public Query ValueInRange(DateOnly? start, DateOnly? stop, RangeLimitsInclusion limitsInclusion = RangeLimitsInclusion.Included) => 
            new DateTimeRangeQuery(TokenName, start, stop, limitsInclusion); 
        
        /// <summary>
        /// Matches documents whose token holds a null value and also documents that lack the token
        /// entirely.
        /// </summary>
        public Query ValueIsNull() => new IsNullQuery(TokenName) | !new HasTokensQuery(TokenName);

        public static Query operator ==(QueryableToken qt, Guid value) => qt.ValueEquals(value);

        public static Query operator !=(QueryableToken qt, Guid value) => !qt.ValueEquals(value);
        
        public static Query operator ==(QueryableToken qt, long value) => qt.ValueEquals(value);

        public static Query operator !=(QueryableToken qt, long value) => !qt.ValueEquals(value);
        
        public static Query operator ==(QueryableToken qt, DateTime value) => qt.ValueEquals(value);
        
        public static Query operator !=(QueryableToken qt, DateTime value) => !qt.ValueEquals(value);
        
        public static Query operator ==(QueryableToken qt, DateOnly value) => qt.ValueEquals(value);
        
        public static Query operator !=(QueryableToken qt, DateOnly value) => !qt.ValueEquals(value);

        public static Query operator ==(QueryableToken qt, decimal value) => qt.ValueEquals(value);
        
        public static Query operator !=(QueryableToken qt, decimal value) => !qt.ValueEquals(value);
        
        /// <summary>
        /// The explicit cast to decimal throws OverflowException for NaN, infinities or magnitudes
        /// outside decimal's range.
        /// </summary>
        public static Query operator ==(QueryableToken qt, double value) => qt.ValueEquals((decimal)value);
        
        public static Query operator !=(QueryableToken qt, double value) => !qt.ValueEquals((decimal)value);
        
        public static Query operator ==(QueryableToken qt, bool value) => qt.ValueEquals(value);

        public static Query operator !=(QueryableToken qt, bool value) => !qt.ValueEquals(value);
        
        /// <summary>
        /// Overloads % so that token % "text" is shorthand for ContainsText.
        /// </summary>
        public static Query operator %(QueryableToken qt, string value) => qt.ContainsText(value);

        public static Query operator ==(QueryableToken qt, string? value) 
        {
            if (value == null)
                return qt.ValueIsNull();
            
            return qt.ValueEquals(value);
        }

        public static Query operator !=(QueryableToken qt, string? value)
        {
            // Comparing with null using != matches documents that carry the token at all.
            if (value == null)
                return qt.Any();
            
            return !qt.ValueEquals(value);
        }

        /// <summary>
        /// Excluded applies to both ends, but the other end is null, so only the given bound is
        /// affected: qt &gt; 5 leaves 5 out of the range, while qt &gt;= 5 keeps it.
        /// </summary>
        public static Query operator >(QueryableToken qt, long value) => qt.ValueInRange(value, null, RangeLimitsInclusion.Excluded);
        public static Query operator <(QueryableToken qt, long value) => qt.ValueInRange(null, value, RangeLimitsInclusion.Excluded);
        public static Query operator >=(QueryableToken qt, long value) => qt.ValueInRange(value, null, RangeLimitsInclusion.Included);
        public static Query operator <=(QueryableToken qt, long value) => qt.ValueInRange(null, value, RangeLimitsInclusion.Included);
        
        
        public static Query operator >(QueryableToken qt, decimal value) => qt.ValueInRange(value, null, RangeLimitsInclusion.Excluded);
        public static Query operator <(QueryableToken qt, decimal value) => qt.ValueInRange(null, value, RangeLimitsInclusion.Excluded);
        public static Query operator >=(QueryableToken qt, decimal value) => qt.ValueInRange(value, null, RangeLimitsInclusion.Included);
        public static Query operator <=(QueryableToken qt, decimal value) => qt.ValueInRange(null, value, RangeLimitsInclusion.Included);
        
        
        /// <summary>
        /// Double bounds go to the double overload of ValueInRange, which builds a decimal range.
        /// </summary>
        public static Query operator >(QueryableToken qt, double value) => qt.ValueInRange(value, null, RangeLimitsInclusion.Excluded);
        public static Query operator <(QueryableToken qt, double value) => qt.ValueInRange(null, value, RangeLimitsInclusion.Excluded);
        public static Query operator >=(QueryableToken qt, double value) => qt.ValueInRange(value, null, RangeLimitsInclusion.Included);
        public static Query operator <=(QueryableToken qt, double value) => qt.ValueInRange(null, value, RangeLimitsInclusion.Included);
        
        
        public static Query operator >(QueryableToken qt, DateTime value) => qt.ValueInRange(value, null, RangeLimitsInclusion.Excluded);
        public static Query operator <(QueryableToken qt, DateTime value) => qt.ValueInRange(null, value, RangeLimitsInclusion.Excluded);
        public static Query operator >=(QueryableToken qt, DateTime value) => qt.ValueInRange(value, null, RangeLimitsInclusion.Included);
        public static Query operator <=(QueryableToken qt, DateTime value) => qt.ValueInRange(null, value, RangeLimitsInclusion.Included);
        
        public static Query operator >(QueryableToken qt, DateOnly value) => qt.ValueInRange(value, null, RangeLimitsInclusion.Excluded);
        public static Query operator <(QueryableToken qt, DateOnly value) => qt.ValueInRange(null, value, RangeLimitsInclusion.Excluded);
        public static Query operator >=(QueryableToken qt, DateOnly value) => qt.ValueInRange(value, null, RangeLimitsInclusion.Included);
        public static Query operator <=(QueryableToken qt, DateOnly value) => qt.ValueInRange(null, value, RangeLimitsInclusion.Included);
        public override bool Equals(object? obj) => base.Equals(obj);
        public override int GetHashCode() => base.GetHashCode();
    }
    
    /// <summary>
    /// Renders the tree through the visitor and returns the text it built.
    /// </summary>
    public override string ToString()
    {
        var stringBuilder = new StringToExpressionBuilder();
        Visit(stringBuilder);
        return stringBuilder.Result;
    }
}
