/*
 * Decides whether a cached query result can answer a new query. Safe accepts only known query
 * shapes whose token names pass the given predicate. Implies proves that every document matching
 * the requested query also matches the cached basis query. It first tries the ordered structural
 * rules in SimpleImplies. It then expands requested, and the negation of basis, into clause lists
 * with Dnf and multiplies them with Product; if no combined clause survives, requested AND NOT
 * basis cannot match. Any expansion past a cap of 64 throws ProofLimitException, and Implies then
 * answers from SimpleImplies.
 */
using Cyriren.SearchEngine.Internals;
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine.Caching;

internal static class QueryCachePolicy
{
    /// <summary>
    /// Returns false for any query type not listed and for an empty group, so unknown or empty
    /// shapes are never accepted; HasTokenQuery also needs a token id that SearchEngine.IsValueId
    /// accepts.
    /// </summary>
    internal static bool Safe(Query query, Func<string, bool> safeToken)
    {
        return query switch
        {
            null or AllwaysQuery => true,
            GroupQuery g => g.Queries.Count > 0 && g.Queries.All(q => Safe(q, safeToken)),
            NotQuery n => Safe(n.Query, safeToken),
            HasTokenQuery h => safeToken(h.TokenName) && SearchEngine.IsValueId(h.TokenId),
            HasTokensQuery h => safeToken(h.TokenName),
            ContainsTextQuery q => safeToken(q.TokenName),
            StringEqualsQuery q => safeToken(q.TokenName),
            NumberEqualsQuery q => safeToken(q.TokenName),
            DecimalEqualsQuery q => safeToken(q.TokenName),
            DateTimeEqualsQuery q => safeToken(q.TokenName),
            GuidEqualsQuery q => safeToken(q.TokenName),
            IsNullQuery q => safeToken(q.TokenName),
            NumberRangeQuery q => safeToken(q.TokenName),
            DecimalRangeQuery q => safeToken(q.TokenName),
            DateTimeRangeQuery q => safeToken(q.TokenName),
            _ => false,
        };
    }

    internal static bool Implies(Query requested, Query basis)
    {
        // A null requested query is read as AllwaysQuery, matching everything.
        requested = ScalarStorage.Normalize(requested ?? Query.AllwaysQuery);
        basis = ScalarStorage.Normalize(basis);
        if (SimpleImplies(requested, basis))
        {
            return true;
        }

        // Proof by refutation: requested AND NOT basis is expanded, and each clause holding a
        // contradiction is dropped. Example: requested A AND B with basis A gives [[A,B]] times
        // [[¬A]]; [A,B,¬A] is contradictory, the result is empty, and true is returned.
        try
        {
            var requestedClauses = Dnf(requested, false);
            var basisClauses = Dnf(basis, true);
            return Product(requestedClauses, basisClauses).Count == 0;
        }
        catch (ProofLimitException)
        {
            // When the proof grows too large, the structural rules alone decide.
            return SimpleImplies(requested, basis);
        }
    }

    /// <summary>
    /// Returns an OR of clauses, each clause an AND of literals. With negative set, it returns the
    /// form of the negated query, with the negation pushed down by De Morgan's laws. An empty list
    /// means false, and a list holding one empty clause means true.
    /// </summary>
    private static List<List<Literal>> Dnf(Query query, bool negative, int depth = 0)
    {
        if (depth > 64)
        {
            throw new ProofLimitException();
        }

        switch (query)
        {
            case NotQuery not:
                // Negation only flips polarity for the subtree, so NOT NOT A yields A again.
                return Dnf(not.Query, !negative, depth + 1);
            case AllwaysQuery:
                return negative ? [] : [[]];
            case GroupQuery group:
            {
                // An AND group is a conjunction unless negated, and any other group becomes one
                // only under negation; e.g. NOT (A OR B) yields [[¬A, ¬B]].
                var conjunction = group is AndQuery != negative;
                // Seeded with the identity of each operation, so an empty AND group gives true and
                // an empty OR group gives false.
                var result = conjunction ? [[]] : new List<List<Literal>>();
                foreach (var child in group.Queries)
                {
                    var childClauses = Dnf(child, negative, depth + 1);
                    if (conjunction)
                    {
                        result = Product(result, childClauses);
                    }
                    else
                    {
                        result.AddRange(childClauses);
                        // Disjunction only appends, so its growth is capped here; conjunction is
                        // capped inside Product.
                        if (result.Count > 64)
                        {
                            throw new ProofLimitException();
                        }
                    }
                }
                return result;
            }
            default:
                // Every other query, ranges and token tests included, becomes an atom with the
                // current polarity.
                return [[new(query, negative)]];
        }
    }

    /// <summary>
    /// Distributes AND over two clause lists: every left clause is joined with every right clause,
    /// duplicate literals are removed and contradictory joins are discarded. Example: [[A],[B]]
    /// times [[¬A]] keeps only [B,¬A]. An empty side gives an empty result, i.e. false.
    /// </summary>
    private static List<List<Literal>> Product(List<List<Literal>> left, List<List<Literal>> right)
    {
        // Checked before any work, so a 9 by 8 product (72) throws even if most joins would be
        // discarded.
        if (left.Count * right.Count > 64)
        {
            throw new ProofLimitException();
        }

        var result = new List<List<Literal>>();
        foreach (var leftClause in left)
        {
            foreach (var rightClause in right)
            {
                if (leftClause.Count + rightClause.Count > 64)
                {
                    throw new ProofLimitException();
                }
                // Distinct relies on Literal record equality, which compares Atom through Query
                // equality together with the polarity.
                var combined = leftClause.Concat(rightClause).Distinct().ToList();
                if (!Contradiction(combined))
                {
                    result.Add(combined);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// A clause is contradictory when one of its positive atoms implies one of its negated atoms,
    /// since X AND NOT Y cannot match when X implies Y; e.g. range 5..7 with NOT range 0..10 on the
    /// same token.
    /// </summary>
    private static bool Contradiction(List<Literal> clause)
    {
        foreach (var plus in clause.Where(x => !x.Negative))
        {
            foreach (var minus in clause.Where(x => x.Negative))
            {
                if (SimpleImplies(plus.Atom, minus.Atom))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Rules are tried in order and the first match wins: an AllwaysQuery basis, equal queries, a
    /// HasTokensQuery basis on the atom's token name, an AND basis needing every part, an OR
    /// request needing every branch, an AND request needing one part, an OR basis needing one
    /// branch, then range and equality containment on one token name. Anything else is false.
    /// </summary>
    private static bool SimpleImplies(Query requested, Query basis) => (requested, basis) switch
    {
        (_, AllwaysQuery) => true,
        _ when basis.Equals(requested) => true,
        (_, HasTokensQuery h) when AtomName(requested) is string n && Name(n, h.TokenName) => true,
        (_, AndQuery a) => a.Queries.All(q => SimpleImplies(requested, q)),
        (OrQuery requestedOr, _) => requestedOr.Queries.Count > 0 && requestedOr.Queries.All(q => SimpleImplies(q, basis)),
        (AndQuery requestedAnd, _) when requestedAnd.Queries.Any(q => SimpleImplies(q, basis)) => true,
        (_, OrQuery basisOr) => basisOr.Queries.Any(q => SimpleImplies(requested, q)),
        (NumberRangeQuery r, NumberRangeQuery b) => Name(r.TokenName, b.TokenName) && Within(r.From, r.To, r.RangeLimitsInclusion, b.From, b.To, b.RangeLimitsInclusion),
        (DecimalRangeQuery r, DecimalRangeQuery b) => Name(r.TokenName, b.TokenName) && Within(r.From, r.To, r.RangeLimitsInclusion, b.From, b.To, b.RangeLimitsInclusion),
        (DateTimeRangeQuery r, DateTimeRangeQuery b) => Name(r.TokenName, b.TokenName) && Within(r.From, r.To, r.RangeLimitsInclusion, b.From, b.To, b.RangeLimitsInclusion),
        (NumberEqualsQuery r, NumberRangeQuery b) => Name(r.TokenName, b.TokenName) && Within(r.Value, r.Value, RangeLimitsInclusion.Included, b.From, b.To, b.RangeLimitsInclusion),
        (DecimalEqualsQuery r, DecimalRangeQuery b) => Name(r.TokenName, b.TokenName) && Within(r.Value, r.Value, RangeLimitsInclusion.Included, b.From, b.To, b.RangeLimitsInclusion),
        (DateTimeEqualsQuery r, DateTimeRangeQuery b) => Name(r.TokenName, b.TokenName) && Within(r.Value, r.Value, RangeLimitsInclusion.Included, b.From, b.To, b.RangeLimitsInclusion),
        (NumberRangeQuery r, NumberEqualsQuery b) => Name(r.TokenName, b.TokenName) && Within(r.From, r.To, r.RangeLimitsInclusion, b.Value, b.Value, RangeLimitsInclusion.Included),
        (DecimalRangeQuery r, DecimalEqualsQuery b) => Name(r.TokenName, b.TokenName) && Within(r.From, r.To, r.RangeLimitsInclusion, b.Value, b.Value, RangeLimitsInclusion.Included),
        (DateTimeRangeQuery r, DateTimeEqualsQuery b) => Name(r.TokenName, b.TokenName) && Within(r.From, r.To, r.RangeLimitsInclusion, b.Value, b.Value, RangeLimitsInclusion.Included),
        _ => false
    };

    /// <summary>
    /// Token name of a single-token query, or null for groups and other queries, so the
    /// HasTokensQuery rule skips those.
    /// </summary>
    private static string? AtomName(Query q) => q switch
    {
        HasTokenQuery h => h.TokenName,
        HasTokensQuery h => h.TokenName,
        ContainsTextQuery c => c.TokenName,
        StringEqualsQuery c => c.TokenName,
        NumberEqualsQuery c => c.TokenName,
        NumberRangeQuery c => c.TokenName,
        DecimalEqualsQuery c => c.TokenName,
        DecimalRangeQuery c => c.TokenName,
        DateTimeEqualsQuery c => c.TokenName,
        DateTimeRangeQuery c => c.TokenName,
        GuidEqualsQuery c => c.TokenName,
        IsNullQuery c => c.TokenName,
        _ => null
    };
    /// <summary>
    /// Ordinal, case-insensitive, so Price and price name the same token.
    /// </summary>
    private static bool Name(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
    private static bool Left(RangeLimitsInclusion r) => r is RangeLimitsInclusion.Included or RangeLimitsInclusion.LeftIncludedRightExcluded;
    private static bool Right(RangeLimitsInclusion r) => r is RangeLimitsInclusion.Included or RangeLimitsInclusion.LeftExcludedRightIncluded;
    /// <summary>
    /// True when from..to lies inside baseFrom..baseTo; at an equal bound, the request must exclude
    /// that end or the basis must include it. Example: [5,10) inside (5,20] fails at 5, while
    /// (5,10) inside [5,20] holds. Equality values arrive as closed single-point ranges.
    /// </summary>
    private static bool Within<T>(T from, T to, RangeLimitsInclusion limits, T baseFrom, T baseTo, RangeLimitsInclusion baseLimits) where T : IComparable<T> =>
        (from.CompareTo(baseFrom) > 0 || from.CompareTo(baseFrom) == 0 && (!Left(limits) || Left(baseLimits))) &&
        (to.CompareTo(baseTo) < 0 || to.CompareTo(baseTo) == 0 && (!Right(limits) || Right(baseLimits)));

    /// <summary>
    /// Signals that an expansion passed a cap of 64; only Implies catches it.
    /// </summary>
    private sealed class ProofLimitException : Exception;
    /// <summary>
    /// An atomic query with its polarity.
    /// </summary>
    private readonly record struct Literal(Query Atom, bool Negative);
}
