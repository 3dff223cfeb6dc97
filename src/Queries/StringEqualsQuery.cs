/*
 * A leaf query that matches a token name against an exact string value, with equality and hashing
 * that ignore case under invariant culture rules.
 */
namespace Cyriren.SearchEngine.Queries;

public sealed class StringEqualsQuery : Query
{
    /// <summary>
    /// Drawn at random once per process and separately for each query type, so hash codes do not
    /// hold across runs.
    /// </summary>
    private static readonly int _hashBase = Guid.NewGuid().GetHashCode();

    public StringEqualsQuery(string tokenName, string value)
    {
        // A null name or value throws ArgumentNullException, which lets hashing and Equals call
        // methods on both strings without checks.
        TokenName = tokenName ?? throw new ArgumentNullException(nameof(tokenName));
        Value = value ?? throw new ArgumentNullException(nameof(value));
    }

    public string TokenName { get; }
    public string Value { get; }

    internal override void Visit(IQueryVisitor builder)
    {
        builder.Visit(this);
    }

    /// <summary>
    /// Hashing and Equals both use the invariant culture ignoring case; the two must stay
    /// consistent for hashing to hold.
    /// </summary>
    public override int GetHashCode()
    {
        return _hashBase
                ^ TokenName.GetHashCode(StringComparison.InvariantCultureIgnoreCase)
                ^ Value.GetHashCode(StringComparison.InvariantCultureIgnoreCase);
    }

    public override bool Equals(object? obj)
    {
        StringEqualsQuery? other = obj as StringEqualsQuery;

        if (other is null)
            return false;

        // The non-short-circuit & evaluates both comparisons; the result matches &&.
        return string.Equals(TokenName, other.TokenName, StringComparison.InvariantCultureIgnoreCase)
                & string.Equals(Value, other.Value, StringComparison.InvariantCultureIgnoreCase);
    }
}
