/*
 * Contract for a named, versioned search index: it says whether it can take an object, converts
 * it, stores and removes documents and their holders, drops itself, reports state and hands out a
 * search context for a set of holders. Maintenance and query cache members carry default bodies,
 * so an implementation without maintenance work or a query cache can leave them out.
 */
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine;

public interface ISearchIndex
{
    string Name { get; }
    int VersionNumber { get; }
    TokenDefinitionList TokenDefinitions { get; }

    bool CanIndexDocument(object document);
    IDocument ConvertDocument(object document);
    Task PutDocuments(PutDocumentsRequest request, CancellationToken cancellationToken = default(CancellationToken));
    Task RemoveDocument(RemoveDocumentRequest request, CancellationToken cancellationToken = default(CancellationToken));
    Task RemoveDocuments(RemoveDocumentsRequest request, CancellationToken cancellationToken = default(CancellationToken));
    Task AddDocumentHolders(AddDocumentHoldersRequest request, CancellationToken cancellationToken = default(CancellationToken));
    Task RemoveDocumentHolders(RemoveDocumentHoldersRequest request, CancellationToken cancellationToken = default(CancellationToken));
    Task Drop(DropRequest request, CancellationToken cancellationToken = default(CancellationToken));
    Task<ISearchIndexState> GetState(CancellationToken cancellationToken = default(CancellationToken));
    ISearchContext GetSearchContext(IEnumerable<Guid> holders);
    
    /// <summary>
    /// The default honours cancellation before returning, does no maintenance, and returns a
    /// response built only from false, null and zero values.
    /// </summary>
    Task<MaintainResponse> Maintain(MaintainOptions options = null, CancellationToken cancellationToken = default(CancellationToken))
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MaintainResponse(false, null, null, null, 0L, false, 0.0));
    }

    Task ResetQueryCaches(CancellationToken cancellationToken = default(CancellationToken))
    {
        return Task.CompletedTask;
    }

    Task ResetQueryCache(IEnumerable<Guid> holders, CancellationToken cancellationToken = default(CancellationToken))
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Default statistics are all zeros and false, in line with the no-op cache resets above.
    /// </summary>
    QueryCacheStatistics GetQueryCacheStatistics()
    {
        return new QueryCacheStatistics(0, 0, 0L, 0L, 0L, 0L, 0L, 0L, false);
    }
}
