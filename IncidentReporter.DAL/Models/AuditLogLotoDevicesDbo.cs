/*
 * Audit-log value of a LOTO devices record, holding its checks as a JSON token.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models;

public class AuditLogLotoDevicesDbo
{
    public JToken? Checks { get; set; }
}
