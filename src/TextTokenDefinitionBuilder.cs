/*
 * Builds a text token definition from a name, a text delegate, an optional display name and an
 * optional holders delegate. BuildTokenDefinition snapshots the delegates into a definition whose
 * value delegate yields the text with its holders. That definition's BuildTokens turns one
 * document into either no tokens or one text token. It has no known tokens or variables, and its
 * default sort is by id, ascending.
 */
using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
	public class TextTokenDefinitionBuilder<DOCUMENT, PARENT> : TokenDefinitionBuilder<DOCUMENT, PARENT>, ITextTokenDefinitionBuilder<DOCUMENT>
	{
		private string? _displayName;
		private readonly Func<DOCUMENT, string?> _getTextDelegate;
		private Func<DOCUMENT, HoldersList?>? _getHoldersDelegate;

		public TextTokenDefinitionBuilder(string name, Func<DOCUMENT, string?> getTextDelegate, PARENT parent) : base(name, parent)
		{
			_getTextDelegate = getTextDelegate;
		}

		public TextTokenDefinitionBuilder<DOCUMENT, PARENT> DisplayName(string displayName)
		{
			_displayName = displayName;
			return this;
		}
		public TextTokenDefinitionBuilder<DOCUMENT, PARENT> Holders(Func<DOCUMENT, HoldersList?> getHoldersDelegate)
		{
			_getHoldersDelegate = getHoldersDelegate;
			return this;
		}
		ITextTokenDefinitionBuilder<DOCUMENT> ITextTokenDefinitionBuilder<DOCUMENT>.DisplayName(string displayName)
		{
			return DisplayName(displayName);
		}
		ITextTokenDefinitionBuilder<DOCUMENT> ITextTokenDefinitionBuilder<DOCUMENT>.Holders(Func<DOCUMENT, HoldersList?> getHoldersDelegate)
		{
			return Holders(getHoldersDelegate);
		}
		internal override TokenDefinition<DOCUMENT> BuildTokenDefinition()
		{
			// The delegates are copied into locals, so calling Holders after a definition is built
			// does not change that definition.
			var getHoldersDelegate = _getHoldersDelegate;
			var getTextDelegate = _getTextDelegate;
			var tokenDefinition = new TextTokenDefinition(Name)
			{
				GetValueDelegate = document =>
				{
					var text = getTextDelegate(document);
					// A null text means no value, and BuildTokens then returns an empty list;
					// holders are not requested.
					if (text is null)
					{
						return null;
					}
					// Without a holders delegate, Holders stays null in the value.
					var holders = getHoldersDelegate?.Invoke(document);
					return new ValueWithHolders<string>()
					{
						Value = text,
						Holders = holders
					};
				},
				DisplayName = _displayName,
				DefaultSortingField = TokenSortField.Id,
				DefaultSortDirection = SortDirection.Ascending
			};
			return tokenDefinition;
		}

		private class TextTokenDefinition : TokenDefinition<DOCUMENT>
		{
			/// <summary>
			/// By default no value is produced, so a document yields no tokens.
			/// </summary>
			public Func<DOCUMENT, ValueWithHolders<string>?> GetValueDelegate { get; set; } = x => null;

			public TextTokenDefinition(string name) : base(name)
			{

			}

			internal override IList<IToken> BuildTokens(DOCUMENT model)
			{
				var value = GetValueDelegate(model);
				if (value == null)
				{
					return [];
				}
				return [
					new Token(Name, ValueType.Text)
					{
						// The first Value unwraps the nullable struct; the second is its text.
						TextValue = value.Value.Value,
						Holders = value.Value.Holders
					}
				];
			}

			internal override IList<IToken>? GetKnownTokens()
			{
				return null;
			}
			internal override List<IVariableDefinition> GetVariables()
			{
				return [];
			}
			internal override ValueType GetMainValueType()
			{
				return ValueType.Text;
			}
		}
	}
}
