/*
 * Audit-log value of a LOTO execution, holding its checks as a raw JSON token.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models;

public class AuditLogLotoExecutionDbo
{
    public JToken? Checks { get; set; }
}
