using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class ActionTrackersRepo
{
    public ActionTrackersRepo(string connectionString)
    {
    }
    public Task<IncidentReporter.DAL.Models.DTOs.ActionTrackers.ActionTrackerShortCodesBulkDto> GetActionTrackerShortCodesBulk(int orgId, int categoryId, int moduleId, List<int> siteIds) => throw new NotImplementedException();
    public Task<List<string>> GetExistingActionTrackerUids(int orgId) => throw new NotImplementedException();
    public Task<List<int>> InsertActionTrackersBulkAsync(List<ActionTrackersDbo> trackers, MySqlConnection conn, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertChecksBulkAsync(List<ActionTrackerChecksDbo> checks, MySqlConnection conn, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertActionTrackerAssigneesAsync(List<ActionTrackersAssigneesDbo> assignees, MySqlConnection conn, MySqlTransaction transaction) => throw new NotImplementedException();
}
