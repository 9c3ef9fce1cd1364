using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class SafetyAlertsRepo
{
    public SafetyAlertsRepo(string connectionString)
    {
    }
    public Task<List<string>> GetExistingSafetyAlertUids(int orgId) => throw new NotImplementedException();
    public Task<int> InsertSafetyAlertAsync(SafetyAlertsDbo alert, MySqlConnection conn, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertSafetyAlertChecksAsync(SafetyAlertChecksDbo checks, MySqlConnection conn, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertSafetyAlertAssigneesAsync(List<SafetyAlertsAssigneesDbo> assignees, MySqlConnection conn, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task<List<SafetyAlertUserDbo>> GetUsersByIdsAsync(List<int> userIds) => throw new NotImplementedException();
}
