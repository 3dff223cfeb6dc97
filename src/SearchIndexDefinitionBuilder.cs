/*
 * Collects document registrations for a search index as deferred actions. It can also discover
 * configuration classes in an assembly by reflection. BuildIndexDefinition returns a definition
 * that reads the name and version from this builder when asked. That definition fills itself only
 * when its internal Build runs, by calling back into this builder's explicit Build. That Build
 * replays each registered action, in order, to add document definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Cyriren.SearchEngine
{
	public sealed class SearchIndexDefinitionBuilder : ISearchIndexDefinitionBuilder
	{
		internal string IndexName { get; set; } = string.Empty;
		internal int IndexVersionNumber { get; set; }

		private readonly List<Action<SearchIndexDefinition>> _buildActions = [];

		internal SearchIndexDefinitionBuilder()
		{
			// Version defaults to 1 unless VersionNumber overrides it.
			IndexVersionNumber = 1;
		}
		internal SearchIndexDefinitionBuilder Name(string name)
		{
			IndexName = name;
			return this;
		}

		public SearchIndexDefinitionBuilder VersionNumber(int versionNumber)
		{
			IndexVersionNumber = versionNumber;
			return this;
		}

		public SearchIndexDefinitionBuilder ApplyConfigurationsFromAssembly(Assembly assembly, Func<Type, bool>? predicate = null)
		{
			// GetMethods returns only public members, so the explicit interface overloads are
			// excluded. The parameterless Document overload yields null here, and the
			// DocumentDefinition overload has a different generic definition. That leaves exactly
			// one match; Single would throw if there were none or several.
			var methodInfo = GetType().GetMethods().Single(x => x.Name == "Document" && x.ContainsGenericParameters && x.GetParameters()?.SingleOrDefault()?.ParameterType?.GetGenericTypeDefinition() == typeof(IDocumentSearchIndexConfiguration<>));
			foreach (var assemblyType in assembly.DefinedTypes)
			{
				// Interfaces and types without a public parameterless constructor are skipped,
				// because Activator needs that constructor.
				if (assemblyType.GetConstructor(Type.EmptyTypes) == null)
				{
					//Нет конструктора по умолчанию
					continue;

				}
				if (predicate != null)
				{
					//Есть фильтрующее выражение
					if (!predicate(assemblyType))
					{
						//Не прошла фильтрацию
						continue;
					}
				}
				var interfaces = assemblyType.GetInterfaces();
				foreach (var implementedInterface in interfaces)
				{
					if (!implementedInterface.IsGenericType)
					{
						continue;
					}
					// Only closed forms of the configuration interface count. A class implementing
					// it for two document types is registered twice, each time with a new
					// instance.
					if (implementedInterface.GetGenericTypeDefinition() != typeof(IDocumentSearchIndexConfiguration<>))
					{
						continue;
					}
					var documentType = implementedInterface.GenericTypeArguments[0];
					var obj = Activator.CreateInstance(assemblyType);
					// Document requires a reference type, so MakeGenericMethod throws if the
					// document type argument is a value type.
					methodInfo.MakeGenericMethod(documentType).Invoke(this, [obj]);
				}
			}
			return this;
		}

		public SearchIndexDefinitionBuilder Document<DOCUMENT>(IDocumentSearchIndexConfiguration<DOCUMENT> configuration) where DOCUMENT : class
		{
			var documentBuilder = new DocumentDefinitionBuilder<DOCUMENT, SearchIndexDefinitionBuilder>(this);
			// Configure runs inside the action, at build time, not at registration. It runs before
			// the definition is built, so everything it sets on the document builder is applied.
			_buildActions.Add(x =>
			{
				//Выполняем конфигурацию
				configuration.Configure(documentBuilder);
				//Все нужные методы должны быть вызваны при инициализации
				var definition = new FluentDocumentDefinition<DOCUMENT>();
				definition.Build(documentBuilder);
				x.DocumentDefinitions.Add(definition);
			});
			return this;
		}
		public DocumentDefinitionBuilder<DOCUMENT, SearchIndexDefinitionBuilder> Document<DOCUMENT>()
		{
			var documentBuilder = new DocumentDefinitionBuilder<DOCUMENT, SearchIndexDefinitionBuilder>(this);
			// The builder is returned for configuration; because building is deferred, calls made
			// on it before BuildIndexDefinition is built are captured.
			_buildActions.Add(x =>
			{
				//Все нужные методы должны быть вызваны при инициализации
				var definition = new FluentDocumentDefinition<DOCUMENT>();
				definition.Build(documentBuilder);
				x.DocumentDefinitions.Add(definition);
			});
			return documentBuilder;
		}
		public SearchIndexDefinitionBuilder Document<DOCUMENT>(DocumentDefinition<DOCUMENT> documentDefinition)
		{
			_buildActions.Add(x =>
			{
				if (!documentDefinition.IsBuilded)
				{
					// The throwaway builder gets a plain object as parent. If the definition's
					// Build does not forward to the builder, it stays unbuilt and the exception
					// follows.
					documentDefinition.Build(new DocumentDefinitionBuilder<DOCUMENT, object>(new()));
					if (!documentDefinition.IsBuilded)
					{
						throw new Exception("Необходимо вызвать builder.Build(this) в методе Build");
					}
				}
				// Prevents adding the same definition twice.
				if (!x.DocumentDefinitions.Contains(documentDefinition))
				{
					x.DocumentDefinitions.Add(documentDefinition);
				}
			});
			return this;

		}

		public SearchIndexDefinition BuildIndexDefinition()
		{
			// The returned definition holds this builder, so later changes to the name or version
			// show through its properties.
			return new FluentSearchIndexDefinition(this);
		}

		ISearchIndexDefinitionBuilder ISearchIndexDefinitionBuilder.Document<DOCUMENT>(DocumentDefinition<DOCUMENT> documentDefinition)
		{
			return Document(documentDefinition);
		}

		void ISearchIndexDefinitionBuilder.Build(SearchIndexDefinition indexDefinition)
		{
			// Skips definitions already built, so the actions are not replayed into the same
			// definition.
			if (indexDefinition.IsBuilded)
			{
				return;
			}
			foreach (var buildAction in _buildActions)
			{
				buildAction(indexDefinition);
			}
            indexDefinition.IsBuilded = true;
		}

		DocumentDefinitionBuilder<DOCUMENT, ISearchIndexDefinitionBuilder> ISearchIndexDefinitionBuilder.Document<DOCUMENT>()
		{
			var documentBuilder = new DocumentDefinitionBuilder<DOCUMENT, ISearchIndexDefinitionBuilder>(this);
			_buildActions.Add(x =>
			{
				//Все нужные методы должны быть вызваны при инициализации
				var definition = new FluentDocumentDefinition<DOCUMENT>();
				definition.Build(documentBuilder);
				x.DocumentDefinitions.Add(definition);
			});
			return documentBuilder;
		}

		private class FluentDocumentDefinition<DOCUMENT> : DocumentDefinition<DOCUMENT>
		{
			public override void Build(IDocumentDefinitionBuilder<DOCUMENT> builder)
			{
				builder.Build(this);
			}
		}

		private class FluentSearchIndexDefinition : SearchIndexDefinition
		{
			private readonly SearchIndexDefinitionBuilder _builder;
			public FluentSearchIndexDefinition(SearchIndexDefinitionBuilder builder)
			{
				_builder = builder;
			}
			/// <summary>
			/// Read live from the builder rather than copied.
			/// </summary>
			public override string IndexName => _builder.IndexName;
			public override int IndexVersionNumber => _builder.IndexVersionNumber;

			protected override void Build(ISearchIndexDefinitionBuilder builder)
			{
				builder.Build(this);
			}

			internal override void Build()
			{
				// Passes the owning builder so its recorded actions fill this definition.
				Build(_builder);
			}
		}
	}
}
