/*
 * Turns fluent calls into a document definition for a search index. Each configuration call
 * records a deferred action instead of changing a definition at once. The explicit Build runs
 * every recorded action, in the order they were added, against the DocumentDefinition it receives,
 * then marks it built. The first action, added in the constructor, copies the token definitions.
 * Nested component and patch builders are built inside those actions, so anything configured on
 * them before the document is built is included.
 */
using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
	public sealed class DocumentDefinitionBuilder<DOCUMENT, PARENT> : TokenDefinitionsBuilder<DOCUMENT, DocumentDefinitionBuilder<DOCUMENT, PARENT>>, IDocumentDefinitionBuilder<DOCUMENT>
	{
		/// <summary>
		/// Parent builder, returned so a fluent chain can step back to the enclosing level.
		/// </summary>
		public PARENT X_document { get; }
		/// <summary>
		/// Deferred steps replayed by Build in insertion order. They run only when a definition is
		/// built.
		/// </summary>
		private readonly List<Action<DocumentDefinition<DOCUMENT>>> _buildActions = [];

		internal DocumentDefinitionBuilder(PARENT parent)
		{
			X_document = parent;
			// Registered first, but GetTokenDefinitions runs only when Build runs, so tokens added
			// after construction are still copied.
			_buildActions.Add(x =>
			{
				x.TokenDefinitions.AddRange(GetTokenDefinitions());
			});
		}

		public DocumentDefinitionBuilder<DOCUMENT, PARENT> Id(Func<DOCUMENT, Guid> getDocumentIdDelegate)
		{
			_buildActions.Add(x => x.GetDocumentId = getDocumentIdDelegate);
			return this;
		}
		public DocumentDefinitionBuilder<DOCUMENT, PARENT> Holders(Func<DOCUMENT, IEnumerable<Guid>> getDocumentHoldersDelegate)
		{
			_buildActions.Add(x => x.GetDocumentHolders = getDocumentHoldersDelegate);
			return this;
		}

		public DocumentDefinitionBuilder<DOCUMENT, PARENT> Tokens(Func<ITokenDefinitionsBuilder<DOCUMENT>, IEnumerable<ITokenDefinitionBuilder<DOCUMENT>>> buildTokens)
		{
			// The delegate adds tokens through the builder it receives. Enumerating the returned
			// sequence forces any lazily produced items to be created, so the loop body stays
			// empty.
			foreach (var tokenDefinitionBuilder in buildTokens(this))
			{
				//Добавлено через this
			}
			return this;
		}

		public DocumentDefinitionBuilder<DOCUMENT, PARENT> Tokens(IEnumerable<TokenDefinition<DOCUMENT>> tokenDefinitions)
		{
			foreach (var tokenDefinition in tokenDefinitions)
			{
				AddTokenDefinition(tokenDefinition);
			}
			return this;
		}

		public ComponentDefinitionBuilder<DOCUMENT, COMPONENT, DocumentDefinitionBuilder<DOCUMENT, PARENT>> Component<COMPONENT>()
		{
			// The component builder is handed back to the caller for configuration. It is only
			// consumed later, inside the build action, so calls made on it before Build are
			// captured.
			var componentBuilder = new ComponentDefinitionBuilder<DOCUMENT, COMPONENT, DocumentDefinitionBuilder<DOCUMENT, PARENT>>(this);
			_buildActions.Add(x =>
			{
				var definition = new FluentComponentDefinition<COMPONENT>();
				definition.Build(componentBuilder);
				x.ComponentDefinitions.Add(definition);
			});
			return componentBuilder;
		}

		public DocumentDefinitionBuilder<DOCUMENT, PARENT> Component<COMPONENT>(ComponentDefinition<DOCUMENT, COMPONENT> componentDefinition)
		{
			_buildActions.Add(x =>
			{
				// A standalone definition is built with a throwaway builder whose parent is a
				// plain object. If its Build override does not forward to the builder, it stays
				// unbuilt and the exception is raised.
				if (!componentDefinition.IsBuilded)
				{
					componentDefinition.Build(new ComponentDefinitionBuilder<DOCUMENT, COMPONENT, object>(new()));
					if (!componentDefinition.IsBuilded)
					{
						throw new Exception("Необходимо вызвать builder.Build(this) в методе Build");
					}
				}
				// Registering the same definition twice adds it only once.
				if (!x.ComponentDefinitions.Contains(componentDefinition))
				{
					x.ComponentDefinitions.Add(componentDefinition);
				}
			});
			return this;
		}

		public PatchDefinitionBuilder<COMPONENT, DocumentDefinitionBuilder<DOCUMENT, PARENT>> Patch<COMPONENT>()
		{
			var patchBuilder = new PatchDefinitionBuilder<COMPONENT, DocumentDefinitionBuilder<DOCUMENT, PARENT>>(this);
			_buildActions.Add(x =>
			{
				var patch = new PatchDefinition<COMPONENT>();
				((IPatchDefinitionBuilder<COMPONENT>)patchBuilder).Build(patch);
				x.PatchDefinitions.Add(patch);
			});
			return patchBuilder;
		}

		IDocumentDefinitionBuilder<DOCUMENT> IDocumentDefinitionBuilder<DOCUMENT>.Id(Func<DOCUMENT, Guid> getDocumentIdDelegate)
		{
			return Id(getDocumentIdDelegate);
		}
		IDocumentDefinitionBuilder<DOCUMENT> IDocumentDefinitionBuilder<DOCUMENT>.Holders(Func<DOCUMENT, IEnumerable<Guid>> getDocumentHoldersDelegate)
		{
			return Holders(getDocumentHoldersDelegate);
		}
		IDocumentDefinitionBuilder<DOCUMENT> IDocumentDefinitionBuilder<DOCUMENT>.Tokens(Func<ITokenDefinitionsBuilder<DOCUMENT>, IEnumerable<ITokenDefinitionBuilder<DOCUMENT>>> buildTokens)
		{
			return Tokens(buildTokens);
		}
		IDocumentDefinitionBuilder<DOCUMENT> IDocumentDefinitionBuilder<DOCUMENT>.Tokens(IEnumerable<TokenDefinition<DOCUMENT>> tokenDefinitions)
		{
			return Tokens(tokenDefinitions);
		}
		ComponentDefinitionBuilder<DOCUMENT, COMPONENT, IDocumentDefinitionBuilder<DOCUMENT>> IDocumentDefinitionBuilder<DOCUMENT>.Component<COMPONENT>()
		{
			// Same as the public Component, but the parent type argument is the interface, so
			// chained calls stay on the interface.
			var componentBuilder = new ComponentDefinitionBuilder<DOCUMENT, COMPONENT, IDocumentDefinitionBuilder<DOCUMENT>>(this);
			_buildActions.Add(x =>
			{
				var definition = new FluentComponentDefinition<COMPONENT>();
				definition.Build(componentBuilder);
				x.ComponentDefinitions.Add(definition);
			});
			return componentBuilder;
		}
		IDocumentDefinitionBuilder<DOCUMENT> IDocumentDefinitionBuilder<DOCUMENT>.Component<COMPONENT>(ComponentDefinition<DOCUMENT, COMPONENT> componentDefinition)
		{
			return Component<COMPONENT>(componentDefinition);
		}
		void IDocumentDefinitionBuilder<DOCUMENT>.Build(DocumentDefinition<DOCUMENT> documentDefinition)
		{
			// A definition that is already built is left untouched, so repeated Build calls do not
			// replay the actions.
			if (documentDefinition.IsBuilded)
			{
				return;
			}
			foreach (var buildAction in _buildActions)
			{
				buildAction(documentDefinition);
			}
			documentDefinition.IsBuilded = true;
		}

		/// <summary>
		/// Completes the round trip: the definition asks the builder to fill it through the
		/// builder's Build.
		/// </summary>
		private class FluentComponentDefinition<COMPONENT> : ComponentDefinition<DOCUMENT, COMPONENT>
		{
			public override void Build(IComponentDefinitionBuilder<DOCUMENT, COMPONENT> builder)
			{
				builder.Build(this);
			}
		}
	}
}
