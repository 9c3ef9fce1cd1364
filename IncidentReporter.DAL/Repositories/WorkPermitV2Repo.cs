using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class WorkPermitV2Repo
{
    public WorkPermitV2Repo(MySqlConnection conn)
    {
    }
    public Task<List<string>> GetExistingWorkPermitV2UidsAsync(int orgId) => throw new NotImplementedException();
    public Task<string?> GetWorkPermitCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) => throw new NotImplementedException();
    public Task<int> InsertWorkPermitV2Async(WorkPermitV2Dbo record, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertWorkPermitV2JobTypesAsync(List<WorkPermitV2JobTypeDbo> jobTypes, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertWorkPermitV2ChecksAsync(WorkPermitV2ChecksDbo checks, MySqlTransaction transaction) => throw new NotImplementedException();
}
