/*
 * Audit-log value of a quality management record, holding its checks as a JSON token.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models;

public class AuditLogQualityManagementV2Dbo
{
    public JToken? Checks { get; set; }
}
