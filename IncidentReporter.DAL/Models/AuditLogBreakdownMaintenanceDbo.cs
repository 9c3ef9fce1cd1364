/*
 * Audit-log value of a breakdown maintenance: its checks as a raw JSON token, and its due date.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models;

public class AuditLogBreakdownMaintenanceDbo
{
    public JToken? Checks { get; set; }
    public DateTime? DueDate { get; set; }
}
