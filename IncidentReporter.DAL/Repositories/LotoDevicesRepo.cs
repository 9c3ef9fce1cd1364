using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class LotoDevicesRepo
{
    public LotoDevicesRepo(string connectionString)
    {
    }
    public LotoDevicesRepo(MySqlConnection conn)
    {
    }
    public Task<List<string>> GetExistingLotoDevicesUidsAsync(int orgId) => throw new NotImplementedException();
    public Task<string?> GetLotoDevicesCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) => throw new NotImplementedException();
    public Task<int> InsertLotoDevicesAsync(LotoDevicesDbo record, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertLotoDevicesChecksAsync(LotoDevicesChecksDbo checks, MySqlTransaction transaction) => throw new NotImplementedException();
}
