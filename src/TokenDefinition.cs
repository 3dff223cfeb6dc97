/*
 * Holds token definitions for lookup by position or by name, and gives the abstract base that
 * turns a document into a list of tokens without repeats. Subclasses supply the raw tokens, the
 * known tokens, the variables and the main value type. The explicit ITokenDefinition members cast
 * the incoming object to DOCUMENT, call these hooks and drop repeated tokens before handing the
 * list on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Cyriren.SearchEngine;

public class TokenDefinitionList : IReadOnlyList<ITokenDefinition>
{
	/// <summary>
	/// Kept by reference, so later changes the caller makes to the passed list show up here.
	/// </summary>
	private readonly List<ITokenDefinition> _tokenDefinitions;
	public TokenDefinitionList(List<ITokenDefinition> tokenDefinitions)
	{
		_tokenDefinitions = tokenDefinitions;
	}

	/// <summary>
	/// Returns the first definition whose name matches, ignoring case under the invariant culture,
	/// or null when none matches.
	/// </summary>
	public ITokenDefinition this[string name] => _tokenDefinitions.FirstOrDefault(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
	public ITokenDefinition this[int index] => _tokenDefinitions[index];

	public int Count => _tokenDefinitions.Count;

	public IEnumerator<ITokenDefinition> GetEnumerator()
	{
		return _tokenDefinitions.GetEnumerator();
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return _tokenDefinitions.GetEnumerator();
	}
}


public abstract class TokenDefinition<DOCUMENT> : ITokenDefinition
{
	private string _displayName;
	private readonly Lazy<VariableDefinitionList> _variables;

	internal abstract IList<IToken> BuildTokens(DOCUMENT model);
	internal abstract IList<IToken> GetKnownTokens();
	internal abstract IList<IVariableDefinition> GetVariables();
	internal abstract ValueType GetMainValueType();

	public TokenDefinition(string name)
	{
		Name = name ?? throw new ArgumentNullException(nameof(name));
		// Variables are gathered from the subclass only on the first read of Variables, then
		// reused for the life of the definition.
		_variables = new Lazy<VariableDefinitionList>(() => new VariableDefinitionList(GetVariables()));
	}

	public string Name { get; }
	public string DocumentType => typeof(DOCUMENT).GetTypeInfo().Name;
	public ValueType MainValueType => GetMainValueType();
	public string DisplayName
	{
		// A null display name, including one set back to null, falls back to Name.
		get { return _displayName == null ? Name : _displayName; }
		[param: AllowNull]
		set { _displayName = value; }
	}
	public TokenSortField DefaultSortingField { get; set; }
	public SortDirection DefaultSortDirection { get; set; }
	public VariableDefinitionList Variables => _variables.Value;

	IEnumerable<IToken> ITokenDefinition.BuildTokens(object document)
	{
		// A document of another type makes this cast throw.
		var tokens = BuildTokens((DOCUMENT)document);

		if (tokens == null)
			return Array.Empty<IToken>();

		// Two tokens count as the same when their ValueId is equal and their names match ignoring
		// case. This first pass only looks for such a pair, so the usual case with no repeats
		// returns the list untouched.
		var needFilter = false;
		for (var i = 0; i < tokens.Count; i++)
		{
			for (var k = 0; k < i; k++)
			{
				if (tokens[i].ValueId == tokens[k].ValueId && string.Equals(tokens[i].Name, tokens[k].Name, StringComparison.OrdinalIgnoreCase))
				{
					needFilter = true;
					break;
				}
			}

			if (needFilter)
				break;
		}
		if (!needFilter)
			return tokens;

		// Removes each later repeat in place and keeps the first occurrence. i is stepped back
		// because RemoveAt shifts the next token into slot i. For tokens A, B, A with equal
		// ValueId, the third is removed and A, B remain.
		for (var i = 0; i < tokens.Count; i++)
		{
			for (var k = 0; k < i; k++)
			{
				if (tokens[i].ValueId == tokens[k].ValueId && string.Equals(tokens[i].Name, tokens[k].Name, StringComparison.OrdinalIgnoreCase))
				{
					tokens.RemoveAt(i);
					i--;
					break;
				}
			}
		}

		return tokens;
	}

	IList<IToken> ITokenDefinition.GetKnownTokens()
	{
		var tokens = GetKnownTokens();

		// Null is passed on rather than turned into an empty list, unlike BuildTokens.
		if (tokens == null)
			return null;

		var needFilter = false;
		for (var i = 0; i < tokens.Count; i++)
		{
			for (var k = 0; k < i; k++)
			{
				if (tokens[i].ValueId == tokens[k].ValueId && string.Equals(tokens[i].Name, tokens[k].Name, StringComparison.OrdinalIgnoreCase))
				{
					needFilter = true;
					break;
				}
			}

			if (needFilter)
				break;
		}
		if (!needFilter)
			return tokens;

		for (var i = 0; i < tokens.Count; i++)
		{
			for (var k = 0; k < i; k++)
			{
				if (tokens[i].ValueId == tokens[k].ValueId && string.Equals(tokens[i].Name, tokens[k].Name, StringComparison.OrdinalIgnoreCase))
				{
					tokens.RemoveAt(i);
					i--;
					break;
				}
			}
		}

		return tokens;
	}

	public override string ToString()
	{
		return DisplayName;
	}
}
