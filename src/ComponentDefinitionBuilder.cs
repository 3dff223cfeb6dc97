using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine;

/// <summary>
/// Строитель определения компонента для fluent-конфигурации.
/// </summary>
/// <typeparam name="DOCUMENT">Тип документа.</typeparam>
/// <typeparam name="COMPONENT">Тип компонента.</typeparam>
/// <typeparam name="BUILDER">Тип строителя.</typeparam>
public class ComponentDefinitionBuilder<DOCUMENT, COMPONENT, BUILDER>
	: TokenDefinitionsBuilder<COMPONENT, ComponentDefinitionBuilder<DOCUMENT, COMPONENT, BUILDER>>
	, IComponentDefinitionBuilder<DOCUMENT, COMPONENT> {
	/// <summary>
	/// Возвращает строитель X-компонента.
	/// </summary>
	public BUILDER X_component { get; }

	/// <summary>
	/// Setup steps are recorded here and only run when Build is called on a definition, in the
	/// order they were added.
	/// </summary>
	private readonly List<Action<ComponentDefinition<DOCUMENT, COMPONENT>>> _buildActions = [];

	internal ComponentDefinitionBuilder(BUILDER parent) {
		X_component = parent;

		// Added first, but it reads token definitions only when run, so tokens added after
		// construction are still included.
		_buildActions.Add(x => x.TokenDefinitions.AddRange(this.GetTokenDefinitions()));
	}
	/// <summary>
	/// Задает условие пропуска документа.
	/// </summary>
	/// <param name="skipDocument">Предикат пропуска.</param>
	/// <returns>Ссылка на строитель для цепочечных вызовов.</returns>
	public ComponentDefinitionBuilder<DOCUMENT, COMPONENT, BUILDER> Skip(Func<DOCUMENT, bool> skipDocument) {
		_buildActions.Add(x => x.Skip = skipDocument);

		return this;
	}

	/// <summary>
	/// Задает функцию получения одного компонента.
	/// </summary>
	/// <param name="getComponent">Функция получения.</param>
	/// <returns>Ссылка на строитель для цепочечных вызовов.</returns>
	public ComponentDefinitionBuilder<DOCUMENT, COMPONENT, BUILDER> Get(Func<DOCUMENT, COMPONENT> getComponent) {
		_buildActions.Add(x => x.Get = document => {
			var component = getComponent.Invoke(document);
			if (component == null) {
				// A null component yields null rather than an empty array.
				return null;
			}

			return [component];
		});
		
		return this;
	}

	/// <summary>
	/// Задает функцию получения множества компонентов.
	/// </summary>
	/// <param name="getComponents">Функция получения.</param>
	/// <returns>Ссылка на строитель для цепочечных вызовов.</returns>
	public ComponentDefinitionBuilder<DOCUMENT, COMPONENT, BUILDER> Get(Func<DOCUMENT, IEnumerable<COMPONENT>> getComponents) {
		_buildActions.Add(x => x.Get = document => {
			var components = getComponents.Invoke(document);
			if (components == null) {
				return null;
			}

			return [.. components];
		});

		return this;
	}

	/// <summary>
	/// Задает токены через fluent-построители.
	/// </summary>
	/// <param name="buildTokens">Построитель токенов.</param>
	/// <returns>Ссылка на строитель для цепочечных вызовов.</returns>
	public ComponentDefinitionBuilder<DOCUMENT, COMPONENT, BUILDER> Tokens(Func<ITokenDefinitionsBuilder<COMPONENT>, IEnumerable<ITokenDefinitionBuilder<COMPONENT>>> buildTokens) {
		// The result must be enumerated so a lazily produced sequence runs its builder calls; the
		// items themselves are not needed.
		foreach (var tokenDefinitionBuilder in buildTokens.Invoke(this)) {
			// Ничего
		}

		return this;
	}

	/// <summary>
	/// Добавляет определения токенов.
	/// </summary>
	/// <param name="tokenDefinitions">Коллекция определений токенов.</param>
	/// <returns>Ссылка на строитель для цепочечных вызовов.</returns>
	public ComponentDefinitionBuilder<DOCUMENT, COMPONENT, BUILDER> Tokens(IEnumerable<TokenDefinition<COMPONENT>> tokenDefinitions) {
		foreach (var tokenDefinition in tokenDefinitions) {
			this.AddTokenDefinition(tokenDefinition);
		}

		return this;
	}

	/// <summary>
	/// Fluent-реализация компонентного определения.
	/// </summary>
	private class FluentComponentDefinition<TYPE>: ComponentDefinition<COMPONENT, TYPE> {
		public override void Build(IComponentDefinitionBuilder<COMPONENT, TYPE> builder) => builder.Build(this);
	}

	/// <summary>
	/// Добавляет определение компонента первого уровня (через fluent-интерфейс).
	/// </summary>
	/// <typeparam name="TYPE">Тип компонента.</typeparam>
	/// <returns>Строитель определения компонента.</returns>
	public ComponentDefinitionBuilder<COMPONENT, TYPE, ComponentDefinitionBuilder<DOCUMENT, COMPONENT, BUILDER>> Component<TYPE>() {
		var builder = new ComponentDefinitionBuilder<COMPONENT, TYPE, ComponentDefinitionBuilder<DOCUMENT, COMPONENT, BUILDER>>(this);
		_buildActions.Add(x => {
			var componentDefinition = new FluentComponentDefinition<TYPE>();

			// The child definition is built only when the parent's build step runs, so child
			// configuration done after this call still applies.
			componentDefinition.Build(builder);

			x.ComponentDefinitions.Add(componentDefinition);
		});

		return builder;
	}

	/// <summary>
	/// Добавляет определение компонента первого уровня.
	/// </summary>
	/// <typeparam name="TYPE">Тип компонента.</typeparam>
	/// <param name="componentDefinition">Определение компонента.</param>
	/// <returns>Ссылка на строитель для цепочечных вызовов.</returns>
	/// <exception cref="Exception">Если компонент не построен.</exception>
	public ComponentDefinitionBuilder<DOCUMENT, COMPONENT, BUILDER> Component<TYPE>(ComponentDefinition<COMPONENT, TYPE> componentDefinition) {
		_buildActions.Add(x => {
			// An unbuilt definition is built with a fresh builder whose parent is a placeholder
			// object.
			if (!componentDefinition.IsBuilded) {
				componentDefinition.Build(new ComponentDefinitionBuilder<COMPONENT, TYPE, object>(new object()));
			}

			// The definition's Build must call builder.Build(this) to set IsBuilded; otherwise it
			// is reported here.
			if (!componentDefinition.IsBuilded) {
				throw new Exception("Необходимо вызвать builder.Build(this) в методе Build");
			}

			// The same definition instance is added only once even if registered repeatedly.
			if (!x.ComponentDefinitions.Contains(componentDefinition)) {
				x.ComponentDefinitions.Add(componentDefinition);
			}
		});

		return this;
	}

	IComponentDefinitionBuilder<DOCUMENT, COMPONENT> IComponentDefinitionBuilder<DOCUMENT, COMPONENT>.Skip(Func<DOCUMENT, bool> skipDocument) => Skip(skipDocument);
	IComponentDefinitionBuilder<DOCUMENT, COMPONENT> IComponentDefinitionBuilder<DOCUMENT, COMPONENT>.Get(Func<DOCUMENT, COMPONENT> getComponent) => Get(getComponent);
	IComponentDefinitionBuilder<DOCUMENT, COMPONENT> IComponentDefinitionBuilder<DOCUMENT, COMPONENT>.Get(Func<DOCUMENT, IEnumerable<COMPONENT>> getComponents) => Get(getComponents);
	IComponentDefinitionBuilder<DOCUMENT, COMPONENT> IComponentDefinitionBuilder<DOCUMENT, COMPONENT>.Tokens(Func<ITokenDefinitionsBuilder<COMPONENT>, IEnumerable<ITokenDefinitionBuilder<COMPONENT>>> buildTokens) => Tokens(buildTokens);
	IComponentDefinitionBuilder<DOCUMENT, COMPONENT> IComponentDefinitionBuilder<DOCUMENT, COMPONENT>.Tokens(IEnumerable<TokenDefinition<COMPONENT>> tokenDefinitions) => Tokens(tokenDefinitions);
	/// <summary>
	/// Same as Component&lt;TYPE&gt;() but the child builder's parent is typed as the interface.
	/// </summary>
	ComponentDefinitionBuilder<COMPONENT, TYPE, IComponentDefinitionBuilder<DOCUMENT, COMPONENT>> IComponentDefinitionBuilder<DOCUMENT, COMPONENT>.Component<TYPE>() {
		var builder = new ComponentDefinitionBuilder<COMPONENT, TYPE, IComponentDefinitionBuilder<DOCUMENT, COMPONENT>>(this);
		_buildActions.Add(x => {
			var componentDefinition = new FluentComponentDefinition<TYPE>();

			componentDefinition.Build(builder);

			x.ComponentDefinitions.Add(componentDefinition);
		});

		return builder;
	}
	IComponentDefinitionBuilder<DOCUMENT, COMPONENT> IComponentDefinitionBuilder<DOCUMENT, COMPONENT>.Component<TYPE>(ComponentDefinition<COMPONENT, TYPE> componentDefinition) => Component(componentDefinition);
	void IComponentDefinitionBuilder<DOCUMENT, COMPONENT>.Build(ComponentDefinition<DOCUMENT, COMPONENT> componentDefinition) {
		// Building twice is a no-op, so the steps never add duplicate tokens or components.
		if (componentDefinition.IsBuilded) {
			return;
		}

		foreach (var setup in _buildActions) {
			setup.Invoke(componentDefinition);
		}

		// Set only after every step succeeds; if a step throws, a later Build runs all steps
		// again.
		componentDefinition.IsBuilded = true;
	}
}
