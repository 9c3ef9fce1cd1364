/*
 * Audit-log value of an investigation, holding its checks as a raw JSON token.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models;

public class AuditLogInvestigationDbo
{
    public JToken? Checks { get; set; }
}
