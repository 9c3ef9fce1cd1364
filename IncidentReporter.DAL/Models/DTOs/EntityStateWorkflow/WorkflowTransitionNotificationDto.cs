/*
 * One notification from a transition: the recipient given by a dynamic or static actor key, a user
 * id or a role id, plus a template id.
 */
namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

public class WorkflowTransitionNotificationDto
{
    public string? DynamicActorKey { get; set; }
    public string? StaticActorKey { get; set; }
    public int? NotifyUserId { get; set; }
    public int? NotifyRoleId { get; set; }
    public int TemplateId { get; set; }
}
