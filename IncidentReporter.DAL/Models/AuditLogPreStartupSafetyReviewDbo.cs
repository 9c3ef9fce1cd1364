/*
 * Audit-log value of a pre-startup safety review, holding its checks as a JSON token.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models;

public class AuditLogPreStartupSafetyReviewDbo
{
    public JToken? Checks { get; set; }
}
