/*
 * Defines the search-engine contract: index lifecycle and state, document put, patch, delete,
 * load, count, search and ranked search, and token lookup, each async and cancellable.
 * WarmupWorkingSet and Maintain have default bodies, so an engine need not implement them. Both
 * defaults check cancellation first and return a completed result reporting nothing done. The load
 * request and response types are declared alongside the contract.
 */
using System.Threading;

namespace Cyriren.SearchEngine.Api;

public interface ISearchEngine
{
    Task<CreateIndexResponse> CreateIndex(CreateIndexRequest request, CancellationToken cancellationToken = default);
    Task<DropIndexResponse> DropIndex(DropIndexRequest request, CancellationToken cancellationToken = default);
    Task<GetIndexStateResponse> GetIndexState(GetIndexStateRequest request, CancellationToken cancellationToken = default);
    Task<PutDocumentsResponse> PutDocuments(PutDocumentsRequest request, CancellationToken cancellationToken = default);
    Task<PatchDocumentsResponse> PatchDocuments(PatchDocumentsRequest request, CancellationToken cancellationToken = default);
    Task<DeleteDocumentResponse> DeleteDocument(DeleteDocumentRequest request, CancellationToken cancellationToken = default);
    Task<DeleteDocumentResponse> DeleteDocuments(DeleteDocumentsRequest request, CancellationToken cancellationToken = default);
    Task<SearchDocumentsResponse> SearchDocuments(SearchDocumentsRequest request, CancellationToken cancellationToken = default);
    Task<LoadDocumentsResponse> LoadDocuments(LoadDocumentsRequest request, CancellationToken cancellationToken = default);
    Task<CountDocumentsResponse> CountDocuments(CountDocumentsRequest request, CancellationToken cancellationToken = default);
    Task<RankedSearchDocumentsResponse> RankedSearchDocuments(
        RankedSearchDocumentsRequest request, 
        CancellationToken cancellationToken = default);
    Task<TokensByNamesResponse> TokensByNames(TokensByNamesRequest request, CancellationToken cancellationToken = default);
    Task<SearchTokensResponse> SearchTokens(SearchTokensRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Default for engines without warm-up. It awaits nothing and returns an already completed task
    /// whose boolean fields are false and whose counts are zero.
    /// </summary>
    Task<WarmupWorkingSetResponse> WarmupWorkingSet(
        WarmupWorkingSetRequest request,
        CancellationToken cancellationToken = default)
    {
        // Checked before the result is built, so a cancelled token throws
        // OperationCanceledException to the caller even though there is no work to cancel.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new WarmupWorkingSetResponse(
            false,
            0,
            0,
            0L,
            0L,
            0L,
            0L,
            0L,
            false,
            false,
            0,
            0,
            0));
    }

    /// <summary>
    /// Default that does no maintenance: Supported is false, no before or after state and zero
    /// duration, so callers can call it on any engine without a type check.
    /// </summary>
    Task<MaintainResponse> Maintain(
        MaintainRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MaintainResponse(
            Supported: false,
            IndexName: null,
            Before: null,
            After: null,
            RemovedTokens: 0,
            Repacked: false,
            Seconds: 0));
    }
}

/// <summary>
/// Selects documents by id, scoped to the given holders, and names which tokens to return. Every
/// array defaults to empty and WithTerms to false.
/// </summary>
public class LoadDocumentsRequest
{
    public string IndexName { get; set; } = string.Empty;
    public Guid[] Holders {get;set; } = [];
    public Guid[] DocumentsIds { get; set; } = [];
    public string[] TokensToReturn {get;set; } = [];
    public bool WithTerms { get; set; } = false;
}

/// <summary>
/// Documents defaults to an empty array, so a response with no matches needs no null check.
/// </summary>
public class LoadDocumentsResponse
{
    public DocumentInfo[] Documents { get; set; } = [];
}
