/*
 * Fluent builder contract for a component reached from a document. Skip and the two Get overloads
 * take delegates over the owning document, and the Tokens overloads add token definitions from a
 * callback or a ready list. Each configuring method returns the builder, so calls chain. Build
 * writes the collected settings into a ComponentDefinition.
 */
using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
    public interface IComponentDefinitionBuilder<DOCUMENT, COMPONENT>
        : ITokenDefinitionsBuilder<COMPONENT>
    {
        IComponentDefinitionBuilder<DOCUMENT, COMPONENT> Skip(Func<DOCUMENT, bool> skipDocument);
        IComponentDefinitionBuilder<DOCUMENT, COMPONENT> Get(Func<DOCUMENT, COMPONENT> getComponent);
        IComponentDefinitionBuilder<DOCUMENT, COMPONENT> Get(Func<DOCUMENT, IEnumerable<COMPONENT>> getComponents);
        IComponentDefinitionBuilder<DOCUMENT, COMPONENT> Tokens(Func<ITokenDefinitionsBuilder<COMPONENT>, IEnumerable<ITokenDefinitionBuilder<COMPONENT>>> buildTokens);
        IComponentDefinitionBuilder<DOCUMENT, COMPONENT> Tokens(IEnumerable<TokenDefinition<COMPONENT>> tokenDefinitions);

        IComponentDefinitionBuilder<DOCUMENT, COMPONENT> Component<TYPE>(ComponentDefinition<COMPONENT, TYPE> componentDefinition);
        /// <summary>
        /// This overload takes no finished definition. It returns a nested
        /// ComponentDefinitionBuilder whose third type argument is this builder's interface, so
        /// components can nest further components.
        /// </summary>
        ComponentDefinitionBuilder<COMPONENT, TYPE, IComponentDefinitionBuilder<DOCUMENT, COMPONENT>> Component<TYPE>();

        void Build(ComponentDefinition<DOCUMENT, COMPONENT> definition);
    }
}
