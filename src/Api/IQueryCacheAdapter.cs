/*
 * Contract for a query cache placed over a search engine. It binds to an index and decides which
 * queries and operations may be cached. It loads cached documents under a byte cap and builds an
 * engine over a projection. The records pair a mutation's response with the documents it touched.
 */
namespace Cyriren.SearchEngine.Api;

public interface IQueryCacheAdapter : IQueryCacheMutationSource, IQueryCacheSource
{
    void BindQueryCache(string indexName);
    bool CanCacheQuery(Query query);
    bool CanCacheOperation(object request);

    Task<DocumentInfo[]> LoadQueryCacheDocuments(
        LoadDocumentsRequest request,
        CancellationToken cancellationToken,
        long maximumBytes = long.MaxValue);

    ISearchEngine AdaptQueryCache(
        ISearchEngine projection,
        IReadOnlyDictionary<int, long> originalTokenIds,
        IReadOnlyDictionary<Guid, DocumentInfo> sourceDocuments);

    /// <summary>
    /// By default orders map one to one, so 3 returns 3. An implementation overrides this when
    /// projection order differs from source order.
    /// </summary>
    int ToProjectionOrder(int sourceOrder)
    {
        return sourceOrder;
    }
}

public sealed record QueryCacheMutationResult<T>(
    T Response,
    QueryCacheDocument[] Documents);

public sealed record QueryCacheDocument(
    DocumentInfo Document,
    Guid[] Holders,
    QueryCacheTokenAccess[] Access);

public sealed record QueryCacheTokenAccess(Guid Holder, long[] TokenIds);
