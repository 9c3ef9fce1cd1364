/*
 * Calls an external workflow service over HTTP to read a module's initial state or to start a new
 * entity in its workflow. The outcome is reported as an InitialWorkflowStateResult instead of
 * being thrown. Endpoint paths come from configuration with built-in defaults, are appended to the
 * base URL, and then receive the ids through string.Format. GetInitialWorkflowStateAsync makes one
 * POST through the injected HttpClient. InitializeWorkflowStateAsync chains two POSTs through
 * HttpRequestHelper: it fetches startable states, picks one, then executes its start trigger.
 */
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace TELMEVO.ModuleTriggerEngine.Helpers;

/// <summary>
/// On failure only IsSuccess=false and Message are set, leaving StateTypeId at 0 and the other
/// properties null.
/// </summary>
public class InitialWorkflowStateResult
{
    public bool IsSuccess { get; set; }
    public string? StateName { get; set; }
    public int StateTypeId { get; set; }
    /// <summary>
    /// Filled only by InitializeWorkflowStateAsync, from the transition response; it can still be
    /// null if the service sends none.
    /// </summary>
    public List<WorkflowTransitionNotificationDto>? Notifications { get; set; }
    public string? Message { get; set; }
}

public class WorkflowHelper : IWorkflowHelper
{
    private readonly Serilog.ILogger _logger;
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly string _initialStateEndpoint;
    private readonly string _getStartableStatesEndpoint;
    private readonly string _executeTransitionEndpoint;

    /// <summary>
    /// Throws at construction when Workflow:BaseUrl is missing; the three endpoint keys fall back
    /// to built-in paths. For example, with base URL B, org 5 and module 12, the initial endpoint
    /// becomes B/api/organisations/5/modules/12/workflows/states/initial.
    /// </summary>
    public WorkflowHelper(HttpClient httpClient, IConfiguration configuration, Serilog.ILogger logger)
    {
        _logger = logger;
        _httpClient = httpClient;
        _baseUrl = configuration["Workflow:BaseUrl"] ?? throw new ArgumentNullException("Workflow:BaseUrl is not configured");
        _initialStateEndpoint = configuration["Workflow:InitialStateEndpoint"] ?? "/api/organisations/{0}/modules/{1}/workflows/states/initial";
        _getStartableStatesEndpoint = configuration["Workflow:GetStartableStatesEndpoint"] ?? "/api/organisations/{0}/modules/{1}/workflows/states/startable";
        _executeTransitionEndpoint = configuration["Workflow:ExecuteTransitionEndpoint"] ?? "/api/organisations/{0}/workflows/transition/execute";
    }

    public async Task<InitialWorkflowStateResult> GetInitialWorkflowStateAsync(int orgId, int moduleId)
    {
        try
        {
            // Formatting runs over the joined string, so {0} is the org id and {1} the module id.
            var endpoint = string.Format(_baseUrl + _initialStateEndpoint, orgId, moduleId);
            var response = await _httpClient.PostAsync(endpoint, null);

            // A 404 is reported apart from other non-success codes, so a missing initial state can
            // be told from a service error.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return new InitialWorkflowStateResult { IsSuccess = false, Message = "Initial state not found." };
            }

            if (!response.IsSuccessStatusCode)
            {
                return new InitialWorkflowStateResult { IsSuccess = false, Message = $"Workflow service returned {response.StatusCode}" };
            }

            var responseData = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<GetWorkflowStateResponseDto>>(response).ConfigureAwait(false);

            if (responseData?.Data == null)
            {
                return new InitialWorkflowStateResult { IsSuccess = false, Message = "Invalid response from workflow service." };
            }

            // TypeId!.Value throws InvalidOperationException when the service omits TypeId. The
            // catch below turns that into a failure result carrying the exception message.
            return new InitialWorkflowStateResult
            {
                IsSuccess = true,
                StateName = responseData.Data.StateName,
                StateTypeId = responseData.Data.TypeId!.Value
            };
        }
        catch (Exception ex)
        {
            // Every exception, including network and deserialisation errors, ends here, so the
            // method returns a result rather than throwing.
            return new InitialWorkflowStateResult { IsSuccess = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// Starts a module entity's workflow. It asks which states this user and these roles may start
    /// under the given dimensions, picks one, and executes its start trigger. Null roles are sent
    /// as an empty list, and the result carries the new state and any notifications.
    /// </summary>
    public async Task<InitialWorkflowStateResult> InitializeWorkflowStateAsync(
        int orgId,
        int moduleId,
        int userId,
        List<int> userRoles,
        Dictionary<string, List<string>>? dimensions)
    {
        try
        {
            // Step 1: Get startable states for the module
            var getStartableStatesRequest = new GetStartableStatesRequestDto
            {
                UserId = userId,
                UserRoles = userRoles ?? new List<int>(),
                Dimensions = dimensions,
            };

            var getStartableStatesEndpoint = string.Format(_baseUrl + _getStartableStatesEndpoint, orgId, moduleId);
            var getStartableStatesResponse = await HttpRequestHelper.SendRequestAsync(
                getStartableStatesEndpoint,
                HttpMethod.Post,
                null,
                getStartableStatesRequest,
                true,
                null).ConfigureAwait(false);

            // Each of the two calls checks the HTTP status first and returns a message naming the
            // failed call, so no transition is attempted after a failed lookup.
            if (!getStartableStatesResponse.IsSuccessStatusCode)
            {
                return new InitialWorkflowStateResult
                {
                    IsSuccess = false,
                    Message = $"Startable states service returned {getStartableStatesResponse.StatusCode}"
                };
            }

            var startableStatesResult = await HttpRequestHelper
                .DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<List<GetWorkflowStateResponseDto>>>(getStartableStatesResponse)
                .ConfigureAwait(false);

            // An empty list fails here, which also guarantees that First() in the selection below
            // has an element.
            if (startableStatesResult?.Data == null || startableStatesResult.Data.Count == 0)
            {
                return new InitialWorkflowStateResult
                {
                    IsSuccess = false,
                    Message = "No startable states found for the given module."
                };
            }

            // Pick state containing "draft" in name, otherwise lowest StateOrder
            var selectedState = startableStatesResult.Data
                .FirstOrDefault(s => s.StateName != null && s.StateName.Contains("draft", StringComparison.OrdinalIgnoreCase))
                ?? startableStatesResult.Data.OrderBy(s => s.StateOrder).First();

            // Example of the selection: with Open (order 1) and Initial Draft (order 3), Initial
            // Draft wins because a name match beats order. With Open (1) and Review (2), Open
            // wins.
            var startTrigger = selectedState.StartTrigger;

            // A chosen state with no start trigger fails the call; no other startable state is
            // tried.
            if (string.IsNullOrWhiteSpace(startTrigger))
            {
                return new InitialWorkflowStateResult
                {
                    IsSuccess = false,
                    Message = "StartTrigger is null or empty for state: " + selectedState.StateName
                };
            }

            // Step 2: Execute the transition using the start trigger
            var executeTransitionRequest = new EntityStateTransitionRequestDto
            {
                Dimensions = dimensions,
                Entity = new StatefulEntityDto
                {
                    ModuleId = moduleId,
                },
                User = new UserContextDto
                {
                    UserId = userId,
                    Roles = userRoles ?? new List<int>()
                },
                Trigger = startTrigger,
                StaticActors = new Dictionary<string, List<int>> { { "Creator", new List<int> { userId } } },
            };

            // This endpoint takes only the org id; the module travels in the request body's
            // Entity.
            var executeTransitionEndpoint = string.Format(_baseUrl + _executeTransitionEndpoint, orgId);
            var executeTransitionResponse = await HttpRequestHelper.SendRequestAsync(
                executeTransitionEndpoint,
                HttpMethod.Post,
                null,
                executeTransitionRequest,
                true,
                null).ConfigureAwait(false);

            if (!executeTransitionResponse.IsSuccessStatusCode)
            {
                return new InitialWorkflowStateResult
                {
                    IsSuccess = false,
                    Message = $"Execute transition service returned {executeTransitionResponse.StatusCode}"
                };
            }

            var executeTransitionResult = await HttpRequestHelper
                .DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<EntityStateTransitionResponseDto>>(executeTransitionResponse)
                .ConfigureAwait(false);

            // A 2xx response can still carry a failed transition, so Data.IsSuccess is checked as
            // well.
            if (executeTransitionResult?.Data == null || !executeTransitionResult.Data.IsSuccess)
            {
                // Message precedence: the transition's own ErrorMessage, then the envelope
                // Message, then a fixed fallback.
                var errorMessage = executeTransitionResult?.Data?.ErrorMessage ?? executeTransitionResult?.Message ?? "Execute transition failed.";
                return new InitialWorkflowStateResult
                {
                    IsSuccess = false,
                    Message = errorMessage
                };
            }

            // Logs 0 when the response has no notification list.
            _logger.Information("Received {NotificationCount} notifications from initial state for organisation {OrgId}, module {ModuleId}", executeTransitionResult.Data.Notifications?.Count ?? 0, orgId, moduleId);

            // A missing NewStateTypeId becomes 0 here, where GetInitialWorkflowStateAsync would
            // throw, so a successful result can carry StateTypeId 0.
            return new InitialWorkflowStateResult
            {
                IsSuccess = true,
                StateName = executeTransitionResult.Data.NewState,
                StateTypeId = executeTransitionResult.Data.NewStateTypeId ?? 0,
                Notifications = executeTransitionResult.Data.Notifications,
            };
        }
        catch (Exception ex)
        {
            // As in the other method, any exception becomes a failure result holding its message.
            return new InitialWorkflowStateResult { IsSuccess = false, Message = ex.Message };
        }
    }
}
