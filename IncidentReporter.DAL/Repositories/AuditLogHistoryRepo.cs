using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class AuditLogHistoryRepo
{
    public AuditLogHistoryRepo(string connectionString)
    {
    }
    public Task InsertAuditLogRecordAsync(AuditLogRecordsDbo record) => throw new NotImplementedException();
}
