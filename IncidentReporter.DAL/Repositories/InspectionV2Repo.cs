using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class InspectionV2Repo
{
    public InspectionV2Repo(MySqlConnection conn)
    {
    }
    public Task<bool> IsValidInspectionCategoryIdAsync(int orgId, int categoryId, int moduleId) => throw new NotImplementedException();
    public Task<string?> GetInspectionCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) => throw new NotImplementedException();
    public Task<List<string>> GetExistingInspectionV2UidsAsync(int orgId) => throw new NotImplementedException();
    public Task<int> InsertInspectionV2Async(InspectionV2Dbo record, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertInspectionV2ChecksAsync(InspectionV2ChecksDbo checks, MySqlTransaction transaction) => throw new NotImplementedException();
}
