// Stand-in for the product's Workflow service: answers the three endpoints WorkflowHelper calls from a
// JSON file of workflow definitions per module id. Usage: Workflow <definitions.json> [--urls http://127.0.0.1:5081]
using System.Text.Json;

var defs = JsonSerializer.Deserialize<Dictionary<int, List<State>>>(File.ReadAllText(args[0]),
    new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!;
var builder = WebApplication.CreateBuilder(args[1..]);
if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:5081");
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

const string Modules = "/api/organisations/{orgId:int}/modules/{moduleId:int}/workflows/states";
static StateDto Dto(State s) => new(s.StateName, s.TypeId, s.StateOrder, s.StartTrigger);
IResult Missing(int moduleId) => Results.NotFound(new { Message = $"No workflow defined for module {moduleId}." });

app.MapPost(Modules + "/initial", (int moduleId) => defs.TryGetValue(moduleId, out var states) && states.Count > 0
    ? Results.Ok(new { Data = Dto(states.MinBy(s => s.StateOrder)!) })
    : Missing(moduleId));

app.MapPost(Modules + "/startable", (int moduleId) => defs.TryGetValue(moduleId, out var states)
    ? Results.Ok(new { Data = states.Where(s => !string.IsNullOrEmpty(s.StartTrigger)).OrderBy(s => s.StateOrder).Select(Dto) })
    : Missing(moduleId));

// The module comes in the body; an unknown module or trigger is a failed transition inside a 200 answer.
app.MapPost("/api/organisations/{orgId:int}/workflows/transition/execute", (TransitionRequest req) =>
{
    var moduleId = req.Entity?.ModuleId ?? 0;
    var state = defs.GetValueOrDefault(moduleId)?.FirstOrDefault(s => s.StartTrigger != null && s.StartTrigger == req.Trigger);
    return Results.Ok(new
    {
        Data = state == null
            ? new TransitionResult(false, $"No state of module {moduleId} starts on trigger '{req.Trigger}'.", null, null, null)
            : new TransitionResult(true, null, state.StateName, state.TypeId, state.Notifications ?? [])
    });
});

app.Run();

record Notification(string? DynamicActorKey, string? StaticActorKey, int? NotifyUserId, int? NotifyRoleId, int TemplateId);
record State(string StateName, int TypeId, int StateOrder, string? StartTrigger, List<Notification>? Notifications);
record StateDto(string StateName, int TypeId, int StateOrder, string? StartTrigger);
record Entity(int ModuleId);
record TransitionRequest(Entity? Entity, string? Trigger);
record TransitionResult(bool IsSuccess, string? ErrorMessage, string? NewState, int? NewStateTypeId, List<Notification>? Notifications);
