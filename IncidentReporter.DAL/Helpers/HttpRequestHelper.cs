using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Helpers;

public static class HttpRequestHelper
{
    public static Task<T?> DeserializeHttpResponseAsync<T>(HttpResponseMessage response) => throw new NotImplementedException();
    public static Task<HttpResponseMessage> SendRequestAsync(string url, HttpMethod method, Dictionary<string, string>? headers, object? body, bool isJson, string? token) => throw new NotImplementedException();
}
