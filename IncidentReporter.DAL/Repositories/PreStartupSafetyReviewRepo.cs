using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class PreStartupSafetyReviewRepo
{
    public PreStartupSafetyReviewRepo(MySqlConnection conn)
    {
    }
    public Task<List<string>> GetExistingPreStartupSafetyReviewUids(int orgId) => throw new NotImplementedException();
    public ShortCodeDTO GetPreStartupSafetyReviewShortCodesByOrgId(int orgId, int siteId) => throw new NotImplementedException();
    public Task<int> InsertPreStartupSafetyReviewAsync(PreStartupSafetyReviewDbo record, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertPreStartupSafetyReviewChecksAsync(PreStartupSafetyReviewChecksDbo checks, MySqlTransaction transaction) => throw new NotImplementedException();
}
