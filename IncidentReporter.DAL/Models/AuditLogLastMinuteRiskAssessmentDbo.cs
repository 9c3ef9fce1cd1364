/*
 * Audit-log value of a last minute risk assessment, holding its checks as a JSON token.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models;

public class AuditLogLastMinuteRiskAssessmentDbo
{
    public JToken? Checks { get; set; }
}
