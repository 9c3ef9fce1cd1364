using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class OrganisationRepo
{
    public OrganisationRepo(string connectionString)
    {
    }
    public Task<OrganisationDBO?> GetOrgById(int orgId) => throw new NotImplementedException();
    public Task<OrganisationPreferencesDBO?> GetOrganisationPreferences(int orgId) => throw new NotImplementedException();
    public Task<string> GetSubDomainByOrgIdAsync(int orgId) => throw new NotImplementedException();
    public string? GetTimeZoneByOrgId(int orgId) => throw new NotImplementedException();
}
