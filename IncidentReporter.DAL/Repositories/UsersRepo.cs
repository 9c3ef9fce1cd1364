using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class UsersRepo
{
    public UsersRepo(string connectionString)
    {
    }
    public List<UserAcmRoleDBO> GetUserAcmRoleByUserIdOrgId(int userId, int orgId) => throw new NotImplementedException();
    public Task<UserOrganisationDBO?> GetUserDetailsAsync(int userId, int orgId) => throw new NotImplementedException();
    public List<int> GetAcmRoleIdByOrgId(int orgId) => throw new NotImplementedException();
    public int GetCountryIdByCountryCode(string countryCode) => throw new NotImplementedException();
    public int InsertAllTypeUser(UserDBO user) => throw new NotImplementedException();
    public UserLoginDBO? GetUserLoginRecordByEmail(int userId, int orgId) => throw new NotImplementedException();
    public int InsertUserLoginDetails(UserLoginDBO login) => throw new NotImplementedException();
    public UserOrganisationDBO? GetUserOrganisationByUserAndOrgId(int userId, int orgId) => throw new NotImplementedException();
    public void InsertUserOrganisation(UserOrganisationDBO userOrganisation) => throw new NotImplementedException();
    public UserAcmRoleDBO? GetUserAcmRoleByUserIdRoleIdOrgId(int userId, int acmRoleId, int orgId) => throw new NotImplementedException();
    public void InsertUserAcmRole(int userId, int acmRoleId, int orgId) => throw new NotImplementedException();
    public List<int> GetExistingLocationIdsByUserId(int userId) => throw new NotImplementedException();
    public void InsertIncidentSites(int siteId, int userId) => throw new NotImplementedException();
    public UserCompanyDBO? GetUserCompanyRecordBy(int userId, int orgId) => throw new NotImplementedException();
    public void InsertCompanyRecord(int userId, int orgId, int companyId) => throw new NotImplementedException();
    public void UpdateCompanyRecord(int userId, int orgId, int companyId) => throw new NotImplementedException();
}
