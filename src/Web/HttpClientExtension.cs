/*
 * Serializes any value with System.Text.Json and posts it as a UTF-8 application/json body,
 * returning the response without checking its status.
 */
using System.Text;
using System.Text.Json;

namespace Cyriren.SearchEngine.Web;

internal static class HttpClientExtension
{
    public static Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient httpClient, string requestUrl, T data, CancellationToken token)
    {
        string json = JsonSerializer.Serialize(data);
        StringContent httpContent = new(json, Encoding.UTF8, "application/json");
        return httpClient.PostAsync(requestUrl, httpContent, token);
    }
}
