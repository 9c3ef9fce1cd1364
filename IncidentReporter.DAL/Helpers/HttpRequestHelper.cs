using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Helpers;

public static class HttpRequestHelper
{
    private static readonly HttpClient Client = new();

    /// <summary>
    /// Reads the body as JSON (property names match case-insensitively); null for an empty body.
    /// </summary>
    public static async Task<T?> DeserializeHttpResponseAsync<T>(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        return string.IsNullOrWhiteSpace(body) ? default : JsonConvert.DeserializeObject<T>(body);
    }

    /// <summary>
    /// Body sent as JSON when isJson, else as plain text; token sent as a bearer token.
    /// </summary>
    public static Task<HttpResponseMessage> SendRequestAsync(string url, HttpMethod method, Dictionary<string, string>? headers, object? body, bool isJson, string? token)
    {
        var request = new HttpRequestMessage(method, url);
        foreach (var header in headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null)
            request.Content = isJson
                ? new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
                : new StringContent(body.ToString() ?? string.Empty, Encoding.UTF8, "text/plain");
        return Client.SendAsync(request);
    }
}
