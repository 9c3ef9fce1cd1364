using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class LotoExecutionRepo
{
    public LotoExecutionRepo(string connectionString)
    {
    }
    public LotoExecutionRepo(MySqlConnection conn)
    {
    }
    public Task<List<string>> GetExistingLotoExecutionUidsAsync(int orgId) => throw new NotImplementedException();
    public Task<string?> GetLotoExecutionCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) => throw new NotImplementedException();
    public Task<int> InsertLotoExecutionAsync(LotoExecutionDbo record, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertLotoExecutionChecksAsync(LotoExecutionChecksDbo checks, MySqlTransaction transaction) => throw new NotImplementedException();
}
