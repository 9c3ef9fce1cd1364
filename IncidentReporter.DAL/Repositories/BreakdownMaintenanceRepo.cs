using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class BreakdownMaintenanceRepo
{
    public BreakdownMaintenanceRepo(MySqlConnection conn)
    {
    }
    public Task<List<string>> GetExistingBreakdownMaintenanceUidsAsync(int orgId) => throw new NotImplementedException();
    public Task<int> InsertBreakdownMaintenanceAsync(BreakdownMaintenanceDbo record, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertBreakdownMaintenanceChecksAsync(BreakdownMaintenanceChecksDbo checks, MySqlTransaction transaction) => throw new NotImplementedException();
}
