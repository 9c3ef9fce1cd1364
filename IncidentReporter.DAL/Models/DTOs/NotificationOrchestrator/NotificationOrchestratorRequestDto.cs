/*
 * Request for one templated notification about an entity event in a module, sent to a user id, a
 * role id or a dynamic actor name, with actor ids by key and entity parameters.
 */
namespace IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;

public class NotificationOrchestratorRequestDto
{
    public int TemplateId { get; set; }
    public string? EntityType { get; set; }
    public string? EventType { get; set; }
    public int ModuleId { get; set; }
    public int? NotifyUserId { get; set; }
    public int? NotifyRoleId { get; set; }
    public string? NotifyDynamicActor { get; set; }
    public Dictionary<string, List<int>>? ActorContext { get; set; }
    public EntityContextDto? EntityContext { get; set; }
}
