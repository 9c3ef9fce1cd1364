/*
 * Audit-log payload that holds a FIR's checks as a raw JSON token.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.Fir;

public class AuditLogFirRequestDto
{
    public JToken? Checks { get; set; }
}
