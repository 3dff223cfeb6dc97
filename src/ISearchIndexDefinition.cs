/*
 * Public contract for a whole index definition: a name and version number, plus token,
 * document-type, id and holder lookups over object documents.
 */
using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
    public interface ISearchIndexDefinition
    {
        string IndexName { get; }
        int IndexVersionNumber { get; }

        IEnumerable<ITokenDefinition> BuildTokenDefinitions();
        DocumentType GetDocumentType(object document);
        Guid GetDocumentId(object document);
        IEnumerable<Guid> GetDocumentHolders(object document);
    }
}
