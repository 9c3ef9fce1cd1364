using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class FirRepo
{
    public FirRepo(string connectionString)
    {
    }
    public Task<List<string>> GetExistingFirUids(int orgId) => throw new NotImplementedException();
    public Task<int> InsertFirAsync(FirDbo fir, MySqlConnection conn, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertFirChecksAsync(FirChecksDbo checks, MySqlConnection conn, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task<FirDetailsDto?> GetFirDetailsByIdAsync(int orgId, int firModuleId, int firId) => throw new NotImplementedException();
}
