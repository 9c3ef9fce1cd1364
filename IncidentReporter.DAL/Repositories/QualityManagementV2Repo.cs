using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class QualityManagementV2Repo
{
    public QualityManagementV2Repo(MySqlConnection conn)
    {
    }
    public Task<List<string>> GetExistingQualityManagementV2Uids(int orgId) => throw new NotImplementedException();
    public Task<int> InsertQualityManagementV2Async(QualityManagementV2Dbo record, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertQualityManagementChecksV2Async(QualityManagementChecksV2Dbo checks, MySqlTransaction transaction) => throw new NotImplementedException();
}
