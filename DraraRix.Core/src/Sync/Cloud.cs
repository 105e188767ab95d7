using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace DraraRix.Core.Sync;

/// <summary>Requests to the cloud half of a host link: JSON both ways, the link's key as the
/// bearer token.</summary>
public static class Cloud
{
    /// <summary>
    /// One request to <paramref name="path"/> under <paramref name="baseUrl"/>; a trailing slash
    /// on the base is dropped so the path is never doubled. A body, when given, goes as JSON.
    /// </summary>
    public static HttpRequestMessage Request(HttpMethod method, string baseUrl, string path, string token,
        JsonNode? body = null)
    {
        var request = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path)
        {
            Headers =
            {
                Accept = { new MediaTypeWithQualityHeaderValue("application/json") },
                Authorization = new AuthenticationHeaderValue("Bearer", token),
            },
        };
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(PhpJson.Options), Encoding.UTF8, "application/json");
        return request;
    }
}
