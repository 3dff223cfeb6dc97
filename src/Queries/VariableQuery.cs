/*
 * A leaf query that pairs a token name with a variable name, written as name~variable, with
 * equality and hashing that ignore case under invariant culture rules.
 */
namespace Cyriren.SearchEngine.Queries;

public sealed class VariableQuery : Query
{
    /// <summary>
    /// Drawn at random once per process and separately for each query type, so hash codes do not
    /// survive a restart.
    /// </summary>
    private static readonly int _hashBase = Guid.NewGuid().GetHashCode();

    public VariableQuery(string tokenName, string variable)
    {
        // Nulls are rejected here, so GetHashCode and Equals can use both strings without checks.
        TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
        Variable = variable ?? throw new ArgumentNullException(nameof(variable));
    }

    public string TokenName { get; }
    public string Variable { get; }

    internal override void Visit(IQueryVisitor builder)
    {
        builder.Visit(this);
    }

    public override int GetHashCode()
    {
        return _hashBase
                ^ TokenName.GetHashCode(StringComparison.InvariantCultureIgnoreCase)
                ^ Variable.GetHashCode(StringComparison.InvariantCultureIgnoreCase);
    }

    public override bool Equals(object? obj)
    {
        VariableQuery? other = obj as VariableQuery;

        if (other is null)
            return false;

        // Both comparisons run because of the single &, giving the same result as &&.
        return string.Equals(TokenName, other.TokenName, StringComparison.InvariantCultureIgnoreCase)
                & string.Equals(Variable, other.Variable, StringComparison.InvariantCultureIgnoreCase);
    }
}
