/*
 * Audit-log value of an inspection, holding its checks as a raw JSON token.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models;

public class AuditLogInspectionV2Dbo
{
    public JToken? Checks { get; set; }
}
