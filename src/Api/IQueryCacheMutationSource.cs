using System.Threading;
using System.Threading.Tasks;

namespace Cyriren.SearchEngine.Api
{
    /// <summary>
    /// Optional backend capability. Keeping this separate avoids breaking existing
    /// ISearchIndexEndpoint implementations while still allowing current in-process
    /// and distributed endpoints to report exact mutation sequencing.
    /// </summary>
    public interface IQueryCacheMutationSource : IQueryCacheSource
    {
        /// <summary>
        /// Returns the write result together with its cache state, so cached query results can be
        /// sequenced against this change.
        /// </summary>
        Task<QueryCacheMutationResult<PutDocumentsResponse>> PutDocumentsWithCacheState(
            PutDocumentsRequest request,
            string[] tokenNames,
            long maxEstimatedBytes,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Same as the put call, but for partial updates.
        /// </summary>
        Task<QueryCacheMutationResult<PatchDocumentsResponse>> PatchDocumentsWithCacheState(
            PatchDocumentsRequest request,
            string[] tokenNames,
            long maxEstimatedBytes,
            CancellationToken cancellationToken = default);
    }
}
