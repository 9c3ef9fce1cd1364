/*
 * One audit-log entry: the module and entity that changed, old and new values as untyped objects,
 * who made the change and when, and optional transition details.
 */
namespace IncidentReporter.DAL.Models;

public class AuditLogRecordsDbo
{
    public int OrganisationId { get; set; }
    public int ModuleId { get; set; }
    public int EntityId { get; set; }
    public object? OldValue { get; set; }
    public object? NewValue { get; set; }
    public int CreatedBy { get; set; }
    public string? CreatedByName { get; set; }
    public DateTime CreatedOn { get; set; }
    public AuditLogTransitionHistoryDbo? TransitionHistoryData { get; set; }
}
