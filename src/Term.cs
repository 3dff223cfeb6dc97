/*
 * Defines separator character sets, the Term value (a string paired with a split rule) and
 * TermsList, a read-only set of terms. Terms compare by value without regard to case and by split
 * rule, and TermsList uses that comparison to drop duplicates while discarding null or empty
 * values. Many implicit conversions let strings, arrays, lists, sets and single terms stand where
 * a TermsList is expected. Two lists are equal when they hold the same terms, in any order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Cyriren.SearchEngine;

public static class Separators
{
	public static readonly char[] Punctuation = [' ', '\r', '\n', '\t', ',', '.', '(', ')', '-', '–', '—', ':', '"', '<', '>', '&', '%', '#', '[', ']', '!', '?', '{', '}', '+', '=', '_', '*', '\'', '~', '`', '@', '$', '№', '/', '\\', '|', ';', '^', '«', '»'];
	/// <summary>
	/// Every character here also appears in Punctuation.
	/// </summary>
	public static readonly char[] Spaces = [' ', '\r', '\n', '\t', '«', '»', '"'];
}

/// <summary>
/// Equality and the hash both ignore case, so terms that differ only in case are one term.
/// </summary>
public readonly struct Term : IEquatable<Term>
{
	public TermSplitRule SplitRule { get; }
	public string Value { get; }

	public Term(string value, TermSplitRule splitRule = TermSplitRule.Auto)
	{
		SplitRule = splitRule;
		Value = value;
	}

	/// <summary>
	/// Case-insensitive hash of the value XOR the split rule's hash, so "Word" and "word" under one
	/// rule hash alike, as Equals requires.
	/// </summary>
	public override int GetHashCode() => Value.GetHashCode(StringComparison.OrdinalIgnoreCase) ^ SplitRule.GetHashCode();

	public override bool Equals(object obj)
	{
		// A plain string is compared as a Term with the Auto split rule.
		if (!(obj is Term || obj is string))
			return false;
		var term = obj is string str ? new Term(str) : (Term)obj;
		return Equals(term);
	}

	public bool Equals(Term term)
	{
		return string.Equals(Value, term.Value, StringComparison.OrdinalIgnoreCase) && SplitRule == term.SplitRule;
	}

	public override string ToString() => $"{Value}, split:{SplitRule}";

	#region Static

	public static implicit operator Term(string value) => new Term(value, TermSplitRule.Auto);
	/// <summary>
	/// Null maps to no term at all rather than to a term with a null value.
	/// </summary>
	public static implicit operator Term?(string value) => value == null ? default(Term?) : new Term(value, TermSplitRule.Auto);

	public static bool operator ==(Term left, Term right) => left.Equals(right);
	public static bool operator !=(Term left, Term right) => !left.Equals(right);

	#endregion
}

public static class TermExtensionMethods
{
	public static Term ToTerm(this string str, TermSplitRule splitRule = TermSplitRule.Auto)
	{
		return new Term(str, splitRule);
	}
}

public sealed class TermsList : IReadOnlyCollection<Term>
{
	/// <summary>
	/// The list with no terms, which every conversion below returns for a null or empty input.
	/// </summary>
	public static readonly TermsList Empty = new TermsList();
	/// <summary>
	/// Seed for the XOR hash below; string hashes are randomised per process on .NET, so this value
	/// differs between runs.
	/// </summary>
	private static readonly int _hashBase = "Hash Base".GetHashCode();

	public TermsList(IEnumerable<Term> terms)
	{
		if (terms == null) throw new ArgumentNullException(nameof(terms));
		// Null or empty values are dropped and case-insensitive duplicates collapse, keeping the
		// first: "Cat", "cat", "" gives the single term "Cat".
		_terms = new HashSet<Term>(terms.Where(x => !string.IsNullOrEmpty(x.Value)));
	}

	public TermsList(Term term)
	{
		_terms = new HashSet<Term>();
		if (!string.IsNullOrEmpty(term.Value))
		{
			_terms.Add(term);
		}
	}

	/// <summary>
	/// Funnels into the enumerable constructor, so a null array throws ArgumentNullException.
	/// </summary>
	public TermsList(params Term[] terms)
		: this((IEnumerable<Term>)terms) { }

	public int Count => _terms.Count;

	public IEnumerator<Term> GetEnumerator() => _terms.GetEnumerator();

	private readonly HashSet<Term> _terms;

	#region Static

	public static implicit operator TermsList(string[] terms)
	{
		if (terms == null) return Empty;
		if (terms.Length == 0) return Empty;
		// Null entries are skipped here; empty strings are removed by the constructor.
		return new TermsList(terms.Where(x => x != null).Select(x => x.ToTerm()));
	}
	public static implicit operator TermsList(Term?[] terms)
	{
		if (terms == null) return Empty;
		if (terms.Length == 0) return Empty;
		// x.Value unwraps the nullable here, not the term's string.
		return new TermsList(terms.Where(x => x != null).Select(x => x.Value));
	}
	public static implicit operator TermsList(Term[] terms)
	{
		if (terms == null) return Empty;
		if (terms.Length == 0) return Empty;
		return new TermsList(terms);
	}
	public static implicit operator TermsList(List<string> terms)
	{
		if (terms == null) return Empty;
		if (terms.Count == 0) return Empty;
		return new TermsList(terms.Where(x => x != null).Select(x => x.ToTerm()));
	}
	public static implicit operator TermsList(List<Term?> terms)
	{
		if (terms == null) return Empty;
		if (terms.Count == 0) return Empty;
		return new TermsList(terms.Where(x => x != null).Select(x => x.Value));
	}
	public static implicit operator TermsList(List<Term> terms)
	{
		if (terms == null) return Empty;
		if (terms.Count == 0) return Empty;
		return new TermsList(terms);
	}
	public static implicit operator TermsList(HashSet<string> terms)
	{
		if (terms == null) return Empty;
		if (terms.Count == 0) return Empty;
		// No null filter here: a null string becomes a term with a null value, which the
		// constructor then drops.
		return new TermsList(terms.Select(x => x.ToTerm()));
	}
	public static implicit operator TermsList(HashSet<Term> terms)
	{
		if (terms == null) return Empty;
		if (terms.Count == 0) return Empty;
		return new TermsList(terms);
	}
#pragma warning disable CA2225
	public static implicit operator TermsList(string term)
	{
		// Only null maps to Empty; an empty string yields a new list with no terms.
		if (term == null) return Empty;
		return new TermsList(term);
	}

	public static implicit operator TermsList(Term term) => new TermsList(term);
	public static implicit operator TermsList(Term? term) => term.HasValue ? new TermsList(term.Value) : Empty;
#pragma warning restore CA2225

	public override bool Equals(object? obj)
	{
		var other = obj as TermsList;
		if (other == null) return false;
		// Order-independent: equal when both sets hold the same terms under Term equality.
		return _terms.SetEquals(other._terms);
	}
	public override int GetHashCode()
	{
		// XOR ignores order, matching the set comparison in Equals.
		int result = _hashBase;
		foreach (var term in _terms)
			result = result ^ term.GetHashCode();
		return result;
	}
#pragma warning disable CA1034
	IEnumerator IEnumerable.GetEnumerator() => _terms.GetEnumerator();
	int IReadOnlyCollection<Term>.Count => Count;
#pragma warning restore CA1034
	#endregion
}
