/*
 * Implements the search engine interface by posting each request as JSON to a fixed relative route
 * on one remote host and decoding the typed JSON reply. Every shown method serializes its request
 * to a node whose IndexName is replaced by the lowercased application name, a dot and the
 * lowercased index name. All replies pass through one shared handler that throws on a non-success
 * status or a null result. The client is configured once in the constructor, and all routes
 * resolve against its base address.
 */
using Cyriren.SearchEngine.Api;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyriren.SearchEngine.Web;

internal sealed class WebApiSearchEngine : ISearchEngine
{
    #region Private Static Fields and Methods

    /// <summary>
    /// Builds a new client whose handler sends the process's default credentials; it is invoked
    /// once per instance created through the two-argument constructor.
    /// </summary>
    private static readonly Func<HttpClient> _defaultHttpClient = () =>
    {
        return new HttpClient(new HttpClientHandler { UseDefaultCredentials = true });
    };

    #endregion

    #region Ctor

    /// <summary>
    /// Chains to the three-argument constructor with a client from the default factory.
    /// </summary>
    public WebApiSearchEngine(string applicationName, string host) : this(applicationName, host, _defaultHttpClient())
    {

    }

    /// <summary>
    /// Whitespace-only names are rejected like null ones, with ArgumentNullException in both cases.
    /// The given client is changed: its BaseAddress and Timeout are overwritten, and setting them
    /// throws if that client has already sent a request, so it must be unused. A host string that
    /// is not an absolute URI makes the Uri constructor throw.
    /// </summary>
    public WebApiSearchEngine(string applicationName, string host, HttpClient httpClient)
    {
        if (string.IsNullOrWhiteSpace(applicationName))
        {
            throw new ArgumentNullException(nameof(applicationName));
        }

        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ArgumentNullException(nameof(host));
        }

        // Lowercased once here, using the current culture, so every index prefix built later is
        // lowercase.
        _applicationName = applicationName.ToLower();
        _httpClient = httpClient;
        _httpClient.BaseAddress = new Uri(host);
        // Applies to every call from this instance; a cancellation token can still end a call
        // sooner.
        _httpClient.Timeout = TimeSpan.FromHours(1);
    }

    #endregion

    #region Private Fields

    private readonly HttpClient _httpClient;
    private readonly string _applicationName;

    #endregion

    #region ISearchEngine Implementation

    /// <summary>
    /// Example: application "Shop" and index "Products" give "shop.products". A blank index name
    /// throws before any request is sent.
    /// </summary>
    private string GetIndexName(string indexName)
    {
        if (string.IsNullOrWhiteSpace(indexName))
        {
            throw new ArgumentNullException(nameof(indexName));
        }

        return _applicationName + "." + indexName.ToLower();
    }

    /// <summary>
    /// The JSON body of a request with its index name prefixed, so the same request can be sent
    /// again.
    /// </summary>
    private JsonNode WithIndexName<T>(T request, string indexName)
    {
        // Working on a node leaves the caller's request object unchanged while the name is
        // rewritten.
        JsonNode body = JsonSerializer.SerializeToNode(request)!;
        // Assigning by key overwrites an existing IndexName entry or adds one if it is absent.
        body["IndexName"] = GetIndexName(indexName);
        return body;
    }

    /// <summary>
    /// Each public method below follows the same two steps: post the renamed body to its route,
    /// then decode the reply through HandleResponse. The token cancels only the post; reading the
    /// body takes no token.
    /// </summary>
    public async Task<CreateIndexResponse> CreateIndex(CreateIndexRequest request, CancellationToken ct)
    {
        // The caller's request object is left as it is; only the body sent has the prefixed name.
        HttpResponseMessage response = await _httpClient.PostAsJsonAsync(Url.Index.Create, WithIndexName(request, request.IndexName), ct);
        return await HandleResponse<CreateIndexResponse>(response);
    }

    public async Task<DropIndexResponse> DropIndex(DropIndexRequest request, CancellationToken ct)
    {
        HttpResponseMessage response = await _httpClient.PostAsJsonAsync(Url.Index.Drop, WithIndexName(request, request.IndexName), ct);
        return await HandleResponse<DropIndexResponse>(response);
    }

    public async Task<GetIndexStateResponse> GetIndexState(GetIndexStateRequest request, CancellationToken ct)
    {
        HttpResponseMessage response = await _httpClient.PostAsJsonAsync(Url.Index.GetState, WithIndexName(request, request.IndexName), ct);
        return await HandleResponse<GetIndexStateResponse>(response);
    }

    public async Task<PutDocumentsResponse> PutDocuments(PutDocumentsRequest request, CancellationToken ct)
    {
        HttpResponseMessage response = await _httpClient.PostAsJsonAsync(Url.Index.PutDocuments, WithIndexName(request, request.IndexName), ct);
        return await HandleResponse<PutDocumentsResponse>(response);
    }

    public async Task<DeleteDocumentResponse> DeleteDocument(DeleteDocumentRequest request, CancellationToken ct)
    {
        HttpResponseMessage response = await _httpClient.PostAsJsonAsync(Url.Index.DeleteDocument, WithIndexName(request, request.IndexName), ct);
        return await HandleResponse<DeleteDocumentResponse>(response);
    }

    public async Task<SearchDocumentsResponse> SearchDocuments(SearchDocumentsRequest request, CancellationToken ct)
    {
        HttpResponseMessage response = await _httpClient.PostAsJsonAsync(Url.Search.Documents, WithIndexName(request, request.IndexName), ct);
        return await HandleResponse<SearchDocumentsResponse>(response);
    }

    public async Task<CountDocumentsResponse> CountDocuments(CountDocumentsRequest request, CancellationToken ct)
    {
        HttpResponseMessage response = await _httpClient.PostAsJsonAsync(Url.Search.DocumentsCount, WithIndexName(request, request.IndexName), ct);
        return await HandleResponse<CountDocumentsResponse>(response);
    }

    public async Task<RankedSearchDocumentsResponse> RankedSearchDocuments(RankedSearchDocumentsRequest request, CancellationToken ct)
    {
        HttpResponseMessage response = await _httpClient.PostAsJsonAsync(Url.Search.RankedDocuments, WithIndexName(request, request.IndexName), ct);
        return await HandleResponse<RankedSearchDocumentsResponse>(response);
    }

    public async Task<TokensByNamesResponse> TokensByNames(TokensByNamesRequest request, CancellationToken ct)
    {
        HttpResponseMessage response = await _httpClient.PostAsJsonAsync(Url.Search.TokensByNames, WithIndexName(request, request.IndexName), ct);
        return await HandleResponse<TokensByNamesResponse>(response);
    }

    public async Task<SearchTokensResponse> SearchTokens(SearchTokensRequest request, CancellationToken ct)
    {
        HttpResponseMessage response = await _httpClient.PostAsJsonAsync(Url.Search.SearchTokens, WithIndexName(request, request.IndexName), ct);
        return await HandleResponse<SearchTokensResponse>(response);
    }

    #endregion

    #region Private Methods

    private static class Url
    {
        public static class Index
        {
            public static string Create => "api/index/create";
            public static string Drop => "api/index/drop";
            public static string GetState => "api/index/getState";
            public static string PutDocuments => "api/index/putDocuments";
            public static string DeleteDocument => "api/index/deleteDocument";
        }

        public static class Search
        {
            public static string Documents => "api/search/documents";
            public static string DocumentsCount => "api/search/documentsCount";
            public static string RankedDocuments => "api/search/rankedDocuments";
            public static string SearchTokens => "api/search/tokens";
            public static string TokensByNames => "api/search/tokensByNames";
        }
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws HttpRequestException for any status outside 200-299 before
    /// the body is read. A body of literal null yields a null result and InvalidDataException;
    /// malformed JSON makes Deserialize throw JsonException. Property names match case-sensitively,
    /// the System.Text.Json default.
    /// </summary>
    private static async Task<T> HandleResponse<T>(HttpResponseMessage response)
    {
        response.EnsureSuccessStatusCode();
        string resultJsonString = await response.Content.ReadAsStringAsync();
        T? result = JsonSerializer.Deserialize<T>(resultJsonString);
        if (result is null)
        {
            throw new InvalidDataException();
        }

        return result;
    }

    #endregion
}
