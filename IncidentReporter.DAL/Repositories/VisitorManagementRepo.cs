using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class VisitorManagementRepo
{
    public VisitorManagementRepo(string connectionString)
    {
    }
    public Task<VisitorManagementDbo?> GetRecordByIdAsync(int orgId, int id) => throw new NotImplementedException();
}
