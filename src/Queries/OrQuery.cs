/*
 * An OR group of subqueries whose equality and hash ignore order but count repeats, so a|b equals
 * b|a while a|a does not equal a.
 */
namespace Cyriren.SearchEngine.Queries;

public sealed class OrQuery : GroupQuery
{
    /// <summary>
    /// Drawn at random once per process, so hash codes differ between runs and must not be stored.
    /// </summary>
    private static readonly int _hashBase = Guid.NewGuid().GetHashCode();

    public OrQuery(params Query[] queries)
        : base(queries)
    {

    }

    public OrQuery(IEnumerable<Query> queries)
        : base(queries)
    {

    }

    public override GroupOperator Operator
    {
        get { return GroupOperator.Or; }
    }

    public override int GetHashCode()
    {
        int result = _hashBase;

        // XOR does not depend on order, which keeps the hash consistent with the order-free
        // Equals.
        foreach (Query query in Queries)
            result ^= query.GetHashCode();

        return result;
    }

    public override bool Equals(object? obj)
    {
        if (obj is not OrQuery other)
            return false;

        if (Queries.Count != other.Queries.Count)
            return false;

        List<Query> left = [.. other.Queries];

        foreach (Query query in Queries)
            if (!left.Remove(query))
                return false;

        return true;
    }
}
