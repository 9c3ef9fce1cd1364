/*
 * Audit-log value of a safety alert: description, alert time, due date, assignee names as strings,
 * and checks as JSON.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models;

public class AuditLogSafetyAlertsDbo
{
    public string? Description { get; set; }
    public DateTime? AlertTimestamp { get; set; }
    public DateTime? DueDate { get; set; }
    public List<string>? AssignedTo { get; set; }
    public JToken? Checks { get; set; }
}
