/*
 * Records deferred actions that fill a PatchDefinition with an id delegate and token definitions.
 * The explicit Build replays them in order against the definition it receives and then marks it
 * built; an already built definition is skipped. The first action copies the token definitions at
 * build time, so tokens added later are still included.
 */
using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
	public class PatchDefinitionBuilder<PATCH, BUILDER> : TokenDefinitionsBuilder<PATCH, PatchDefinitionBuilder<PATCH, BUILDER>>, IPatchDefinitionBuilder<PATCH>
	{
		/// <summary>
		/// Enclosing builder, returned to continue the fluent chain.
		/// </summary>
		public BUILDER X_patch { get; }

		private readonly List<Action<PatchDefinition<PATCH>>> _buildActions = [];

		internal PatchDefinitionBuilder(BUILDER parent)
		{
			X_patch = parent;
			_buildActions.Add(x =>
			{
				x.TokenDefinitions.AddRange(GetTokenDefinitions());
			});
		}

		public PatchDefinitionBuilder<PATCH, BUILDER> Id(Func<PATCH, Guid> getDocumentIdDelegate)
		{
			_buildActions.Add(x => x.GetDocumentId = getDocumentIdDelegate);
			return this;
		}

		public PatchDefinitionBuilder<PATCH, BUILDER> Tokens(Func<ITokenDefinitionsBuilder<PATCH>, IEnumerable<ITokenDefinitionBuilder<PATCH>>> buildTokens)
		{
			// Enumeration forces lazily produced items to run; the loop body is intentionally
			// empty.
			foreach (var tokenDefinitionBuilder in buildTokens(this))
			{
				//Добавлено через this
			}
			return this;
		}

		public PatchDefinitionBuilder<PATCH, BUILDER> Tokens(IEnumerable<TokenDefinition<PATCH>> tokenDefinitions)
		{
			foreach (var tokenDefinition in tokenDefinitions)
			{
				AddTokenDefinition(tokenDefinition);
			}
			return this;
		}

		IPatchDefinitionBuilder<PATCH> IPatchDefinitionBuilder<PATCH>.Id(Func<PATCH, Guid> getDocumentIdDelegate)
		{
			return Id(getDocumentIdDelegate);
		}

		IPatchDefinitionBuilder<PATCH> IPatchDefinitionBuilder<PATCH>.Tokens(Func<ITokenDefinitionsBuilder<PATCH>, IEnumerable<ITokenDefinitionBuilder<PATCH>>> buildTokens)
		{
			return Tokens(buildTokens);
		}
		IPatchDefinitionBuilder<PATCH> IPatchDefinitionBuilder<PATCH>.Tokens(IEnumerable<TokenDefinition<PATCH>> tokenDefinitions)
		{
			return Tokens(tokenDefinitions);
		}
		void IPatchDefinitionBuilder<PATCH>.Build(PatchDefinition<PATCH> componentDefinition)
		{
			if (componentDefinition.IsBuilded)
			{
				return;
			}
			// Actions run in insertion order, so the token copy from the constructor runs before
			// the id delegate is set.
			foreach (var buildAction in _buildActions)
			{
				buildAction(componentDefinition);
			}
			componentDefinition.IsBuilded = true;
		}
	}
}
