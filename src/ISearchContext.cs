/*
 * Query surface tied to one index and a list of holders. It covers plain and ranked document
 * search, loading and counting documents, reading tokens by one or several names or by search, and
 * rebuilding the profile cache. Every member except CheckDocument returns a Task and takes an
 * optional cancellation token.
 */
using Cyriren.SearchEngine.Queries;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyriren.SearchEngine
{
    public interface ISearchContext
    {
        ISearchIndex Index {  get; }
        /// <summary>
        /// The holder Guids this context was created for, exposed read-only.
        /// </summary>
        IReadOnlyList<Guid> Holders { get; }

        Task<IReadOnlyList<IDocumentEntry>> SearchDocuments(SearchDocumentsRequest request, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<IDocumentEntry>> LoadDocuments(LoadDocumentsRequest request, CancellationToken cancellationToken = default);
        Task<int> CountDocuments(CountDocumentsRequest request, CancellationToken cancellationToken = default);
        Task RebuildProfileCache(CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike every other operation here, this check is synchronous and takes no cancellation
        /// token.
        /// </summary>
        bool CheckDocument(CheckDocumentRequest request);
        Task<IReadOnlyList<IDocumentEntry>> RankedSearchDocuments(RankedSearchDocumentsRequest request, CancellationToken cancellationToken = default);
        Task<TokensEntriesList> GetTokensByName(GetTokensByNameRequest request, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<TokensEntriesList>> GetTokensByNames(GetTokensByNamesRequest request, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<TokensEntriesList>> SearchTokens(SearchTokensRequest request, CancellationToken cancellationToken = default);
    }
}
