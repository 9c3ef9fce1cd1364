/*
 * One logged workflow transition: the trigger; the state's id, name and type; the acting user's
 * id, name, picture and role; and the time it happened.
 */
namespace IncidentReporter.DAL.Models;

public class AuditLogTransitionHistoryDbo
{
    public string? Trigger { get; set; }
    public int? WorkflowStateId { get; set; }
    public string? StateName { get; set; }
    public int? StateTypeId { get; set; }
    public int? UserId { get; set; }
    public string? UserName { get; set; }
    public string? CreatedByPicture { get; set; }
    public int? UserAcmRoleId { get; set; }
    public DateTime? TransitionedAt { get; set; }
}
