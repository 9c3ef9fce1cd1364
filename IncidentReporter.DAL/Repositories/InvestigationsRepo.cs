using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class InvestigationsRepo
{
    public InvestigationsRepo(string connectionString)
    {
    }
    public Task<List<string>> GetExistingInvestigationsUidsAsync(int orgId) => throw new NotImplementedException();
    public Task<int> InsertInvestigationAsync(InvestigationDbo investigation, MySqlConnection conn, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertInvestigationChecksAsync(InvestigationChecksDbo checks, MySqlConnection conn, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task<int?> GetAssociatedFirIdAsync(int orgId, int investigationId, int investigationModuleId, int firModuleId) => throw new NotImplementedException();
}
