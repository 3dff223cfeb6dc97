/*
 * Term pairs a text value with a split rule and treats the two as one key. Values compare
 * ordinally and ignore case, while the split rule must match exactly.
 */
namespace Cyriren.SearchEngine.Api;

using System;

public readonly struct Term : IEquatable<Term>
{
    public TermSplitRule SplitRule { get; init; }
    public required string Value { get; init; }

    public override int GetHashCode()
    {
        // Hashing also ignores case, so it agrees with Equals: "Foo" and "FOO" under the same rule
        // get the same hash.
        return Value.GetHashCode(StringComparison.OrdinalIgnoreCase) ^ SplitRule.GetHashCode();
    }

    public override bool Equals(object obj)
    {
        // Null and any object that is not a Term are never equal to a Term.
        if (obj is not Term)
        {
            return false;
        }

        var other = (Term)obj;

        return Equals(other);
    }

    public bool Equals(Term term)
    {
        return string.Equals(Value, term.Value, StringComparison.OrdinalIgnoreCase) && SplitRule == term.SplitRule;
    }

    public override string ToString()
    {
        return $"{Value}, split:{SplitRule}";
    }

    public static bool operator ==(Term left,  Term right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(Term left, Term right)
    {
        return !(left == right);
    }
}
