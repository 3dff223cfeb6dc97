/*
 * Internal, non-generic view of a document definition. Documents are passed as object, so
 * definitions of different document types share one interface.
 */
using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
    internal interface IDocumentDefinition
    {
        IEnumerable<ITokenDefinition> BuildTokenDefinitions();
        DocumentType GetDocumentType(object document);
        Guid GetDocumentId(object document);
        IEnumerable<Guid> GetDocumentHolders(object document);
    }
}
