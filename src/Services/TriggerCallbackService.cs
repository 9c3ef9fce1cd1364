/*
 * Posts a trigger callback payload as JSON to a given URL. When configuration holds
 * InternalApiKey, that key is added as a default X-INTERNAL-KEY header on the injected HttpClient,
 * so every later request through that client carries it. NotifyAsync never throws: non-success
 * responses and exceptions are only logged as warnings.
 */
using System.Net.Http.Json;
using IncidentReporter.DAL.Models.DTOs.ModuleTrigger;
using Microsoft.Extensions.Configuration;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;
using Serilog;

namespace TELMEVO.ModuleTriggerEngine.Services
{
    public class TriggerCallbackService : ITriggerCallbackService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger _logger;

        public TriggerCallbackService(HttpClient httpClient, ILogger logger, IConfiguration configuration)
        {
            _httpClient = httpClient;
            _logger = logger;

            // Set up X-INTERNAL-KEY header for callbacks if needed
            var apiKey = configuration.GetValue<string>("InternalApiKey") ?? string.Empty;
            if (!string.IsNullOrEmpty(apiKey))
            {
                _httpClient.DefaultRequestHeaders.Add("X-INTERNAL-KEY", apiKey);
            }
        }

        public async Task NotifyAsync(string callbackUrl, TriggerCallbackPayloadDto payload)
        {
            // A blank URL sends nothing and logs nothing.
            if (string.IsNullOrWhiteSpace(callbackUrl)) return;

            try
            {
                _logger.Information("Sending trigger callback to {CallbackUrl} for ExecutionLogId {LogId}, TargetRecordId {TargetRecordId}, Status {Status}",
                    callbackUrl, payload.ExecutionLogId, payload.TargetRecordId, payload.Status);

                var response = await _httpClient.PostAsJsonAsync(callbackUrl, payload).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    _logger.Information("Callback to {CallbackUrl} succeeded.", callbackUrl);
                }
                else
                {
                    // The response body is read only for the warning message, and no exception is
                    // raised for the failed status.
                    var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    _logger.Warning("Callback to {CallbackUrl} failed with status code {StatusCode}. Error body: {ErrorBody}",
                        callbackUrl, response.StatusCode, errorBody);
                }
            }
            catch (Exception ex)
            {
                // Swallowed, so a failing callback endpoint cannot fail the caller.
                _logger.Warning(ex, "Exception occurred while sending callback to {CallbackUrl}", callbackUrl);
            }
        }
    }
}
