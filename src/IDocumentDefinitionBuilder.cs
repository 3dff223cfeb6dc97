/*
 * Fluent builder for one document type. Id and Holders supply delegates that read the document's
 * identifier and holder Guids. Tokens adds token definitions from a callback or a ready list, and
 * Component attaches nested components, either finished or through a nested builder. Build writes
 * everything into a DocumentDefinition.
 */
using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
    public interface IDocumentDefinitionBuilder<DOCUMENT> : ITokenDefinitionsBuilder<DOCUMENT>
    {
        IDocumentDefinitionBuilder<DOCUMENT> Id(Func<DOCUMENT, Guid> getDocumentIdDelegate);
        IDocumentDefinitionBuilder<DOCUMENT> Holders(Func<DOCUMENT, IEnumerable<Guid>> getDocumentHoldersDelegate);
        IDocumentDefinitionBuilder<DOCUMENT> Tokens(Func<ITokenDefinitionsBuilder<DOCUMENT>, IEnumerable<ITokenDefinitionBuilder<DOCUMENT>>> buildTokens);
        IDocumentDefinitionBuilder<DOCUMENT> Tokens(IEnumerable<TokenDefinition<DOCUMENT>> tokenDefinitions);

        IDocumentDefinitionBuilder<DOCUMENT> Component<COMPONENT>(ComponentDefinition<DOCUMENT, COMPONENT> componentDefinition);
        ComponentDefinitionBuilder<DOCUMENT, COMPONENT, IDocumentDefinitionBuilder<DOCUMENT>> Component<COMPONENT>();


        void Build(DocumentDefinition<DOCUMENT> documentDefinition);
    } 
}
