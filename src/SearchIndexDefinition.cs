/*
 * Base for index definitions: a subclass registers document definitions through a builder, and the
 * index then queries them about each document. Build runs the subclass's builder step and checks
 * that it marked the definition as built. Token definitions from all document definitions are
 * grouped by name, and a group of several becomes one merged definition that checks their display
 * names and default sorts agree and chains their variables and tokens. Holders and id come from
 * the first definition reporting Document or Patch, the type from the first reporting anything but
 * Unknown.
 */
using System.Linq.Expressions;

namespace Cyriren.SearchEngine;

public abstract class SearchIndexDefinition : ISearchIndexDefinition
{
	public abstract string IndexName { get; }

	internal bool IsBuilded { get; set; } = false;
	public abstract int IndexVersionNumber { get; }

	/// <summary>
	/// Order matters: the lookups below stop at the first definition that recognises a document.
	/// </summary>
	internal List<IDocumentDefinition> DocumentDefinitions = [];

	/// <summary>
	/// Выполните builder.Build(this) или передайте (this, builder) в конструктор SearchIndexDefinitionBuilder
	/// </summary>
	protected abstract void Build(ISearchIndexDefinitionBuilder builder);
	/// <summary>
	/// The override gets a fresh builder; if IsBuilded is still false afterwards, this throws, and
	/// the message asks for builder.Build(this).
	/// </summary>
	internal virtual void Build()
	{
		Build(new SearchIndexDefinitionBuilder());
		if (IsBuilded == false)
		{
			throw new Exception("Необходимо вызвать builder.Build(this) в методе Build");
		}
	}

	/// <summary>
	/// Groups by name, keeping input order inside each group. A lone definition passes through as
	/// is; two document definitions that both declare "date" yield one merged "date" definition.
	/// </summary>
	IEnumerable<ITokenDefinition> ISearchIndexDefinition.BuildTokenDefinitions()
	{
		var byName = new Dictionary<string, List<ITokenDefinition>>();
		foreach (var token in BuildTokenDefinitions())
		{
			byName
				.GetOrAdd(token.Name, x => new List<ITokenDefinition>())
				.Add(token);
		}
		var result = new List<ITokenDefinition>();
		foreach (var tokensbyName in byName.Values)
		{
			if (tokensbyName.Count == 1)
			{
				result.Add(tokensbyName[0]);
				continue;
			}
			result.Add(new TokenDefinitionMerger(tokensbyName));
		}
		return result;
	}
	/// <summary>
	/// Document definitions that return null instead of a list are skipped.
	/// </summary>
	private IEnumerable<ITokenDefinition> BuildTokenDefinitions()
	{
		var result = new List<ITokenDefinition>();
		foreach (var documentDefinition in DocumentDefinitions)
		{
			var tokens = documentDefinition.BuildTokenDefinitions();
			if (tokens != null)
				result.AddRange(tokens);
		}
		return result;
	}

	#region ISearchIndexDefinition

	IEnumerable<Guid> ISearchIndexDefinition.GetDocumentHolders(object document)
	{
		for (int i = 0; i < DocumentDefinitions.Count; i++)
		{
			var docType = DocumentDefinitions[i].GetDocumentType(document);
			if (docType == DocumentType.Document || docType == DocumentType.Patch)
			{
				return DocumentDefinitions[i].GetDocumentHolders(document);
			}
		}
		throw new ArgumentException($"Документ {document} не поддерживается индексом '{IndexName}'");
	}

	Guid ISearchIndexDefinition.GetDocumentId(object document)
	{
		for (int i = 0; i < DocumentDefinitions.Count; i++)
		{
			var docType = DocumentDefinitions[i].GetDocumentType(document);
			if (docType == DocumentType.Document || docType == DocumentType.Patch)
			{
				return DocumentDefinitions[i].GetDocumentId(document);
			}
		}
		throw new ArgumentException($"Документ {document} не поддерживается индексом '{IndexName}'");
	}

	DocumentType ISearchIndexDefinition.GetDocumentType(object document)
	{
		for (int i = 0; i < DocumentDefinitions.Count; i++)
		{
			var docType = DocumentDefinitions[i].GetDocumentType(document);
			// Unlike the two lookups above, any type other than Unknown is accepted here.
			if (docType == DocumentType.Unknown) continue;
			return docType;
		}
		return DocumentType.Unknown;
	}

	/// <summary>
	/// Presents same-named token definitions as one; the grouping guarantees a non-empty list
	/// sharing one name.
	/// </summary>
	private class TokenDefinitionMerger : ITokenDefinition
	{
		private readonly IList<ITokenDefinition> _definitions;
		public string DocumentType { get; private set; }
		public string Name { get; private set; }
		public string DisplayName { get; private set; }
		public TokenSortField DefaultSortingField { get; private set; }
		public SortDirection DefaultSortDirection { get; private set; }

		public VariableDefinitionList Variables { get; private set; }

		public ValueType MainValueType { get; private set; }

		public TokenDefinitionMerger(IList<ITokenDefinition> definitions)
		{
			_definitions = definitions;
			// Document type, name and value type come from the first definition; the fallbacks
			// only apply to an empty list.
			DocumentType = definitions.FirstOrDefault()?.DocumentType ?? string.Empty;
			Name = definitions.FirstOrDefault()?.Name ?? string.Empty;
			MainValueType = definitions.FirstOrDefault()?.MainValueType ?? default;

			// The first display name that is not null and differs from the name wins, else the
			// name itself: for token "date" with display names "date" and "Date", it is "Date".
			DisplayName = definitions.FirstOrDefault(x => x.DisplayName != x.Name && x.DisplayName != null)?.DisplayName ?? Name;
			// The first definition with a sort field supplies both field and direction; with none,
			// NotSpecified and Ascending are used.
			var field = definitions.FirstOrDefault(x => x.DefaultSortingField != TokenSortField.NotSpecified);
			DefaultSortingField = field == null ? TokenSortField.NotSpecified : field.DefaultSortingField;
			DefaultSortDirection = field == null ? SortDirection.Ascending : field.DefaultSortDirection;

			// Both checks compare every definition against the values just picked, so they must
			// run after them; a mismatch throws ArgumentException.
			CheckDisplayName();
			CheckDefaultSortingField();

			var variables = new List<IVariableDefinition>();

			foreach (var definition in definitions)
			{
				variables.AddRange(definition.Variables);
			}
			Variables = new VariableDefinitionList(variables);
		}

		private void CheckDisplayName()
		{
			// A definition passes if its display name equals the token name or the chosen one:
			// "date", "Date", "Day" for token "date" throws on "Day", and so does a null display
			// name.
			if (DisplayName == Name)
				return;
			foreach (var definition in _definitions)
			{
				if (definition.DisplayName != Name && definition.DisplayName != DisplayName)
					throw new ArgumentException("Определния токенов с одинаковыми именами должны иметь одиноковое значение DisplayName");
			}
		}

		private void CheckDefaultSortingField()
		{
			// Definitions without a sort field are ignored; the rest must match both the chosen
			// field and direction.
			if (DefaultSortingField == TokenSortField.NotSpecified)
				return;
			foreach (var definition in _definitions)
			{
				if (definition.DefaultSortingField != TokenSortField.NotSpecified)
				{
					if (definition.DefaultSortingField != DefaultSortingField || definition.DefaultSortDirection != DefaultSortDirection)
						throw new ArgumentException("Определния токенов с одинаковыми именами должны иметь одиноковое значение DefaultSortingField и DefaultSortDirection");
				}
			}
		}

		IEnumerable<IToken> ITokenDefinition.BuildTokens(object document)
		{
			// Tokens are produced lazily, definition by definition, in group order.
			foreach (var definition in _definitions)
			{
				var tokens = definition.BuildTokens(document);
				foreach (var token in tokens)
					yield return token;
			}
		}

		IList<IToken> ITokenDefinition.GetKnownTokens()
		{
			var result = new List<IToken>();
			foreach (var definition in _definitions)
			{
				var tokens = definition.GetKnownTokens();
				// Null results from a definition are skipped.
				if (tokens != null)
					result.AddRange(tokens);
			}
			return result;
		}
	}
	#endregion
}
