using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class ModuleRecordAssociationsRepo
{
    public ModuleRecordAssociationsRepo(MySqlConnection conn)
    {
    }
    public Task<List<OrgModuleAssociationConfigDbo>> GetActiveConfigsBySourceModuleAsync(int orgId, int sourceModuleId, int? categoryId, MySqlConnection conn, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task UpsertAssociationsAsync(List<ModuleRecordAssociationDbo> associations, MySqlConnection conn, MySqlTransaction? transaction) => throw new NotImplementedException();
    public Task DeactivateStaleAssociationsAsync(int associationConfigId, int sourceModuleId, int sourceRecordId, List<int> keepTargetRecordIds, int modifiedBy, MySqlConnection conn, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task<List<ModuleAssociationLinkDto>> FetchAssociationLinksAsync(int orgId, int sourceModuleId, List<int> sourceRecordIds, MySqlConnection conn, bool preferAssociatedList) => throw new NotImplementedException();
    public Task<List<ModuleAssociationLinkDto>> FetchReverseAssociationLinksAsync(int orgId, int sourceModuleId, List<int> sourceRecordIds, MySqlConnection conn) => throw new NotImplementedException();
    public static Task<ModuleTableConfigDbo?> GetChecksTableConfigByModuleAsync(int moduleId, MySqlConnection conn) => throw new NotImplementedException();
    public static Task<string?> GetSourceChecksJsonAsync(string checksTable, string checksIdColumn, string checksJsonColumn, int recordId, int orgId, MySqlConnection conn) => throw new NotImplementedException();
    public static Task UpdateSourceChecksJsonAsync(string checksTable, string checksIdColumn, string checksJsonColumn, int recordId, int orgId, string checksJson, int modifiedBy, MySqlConnection conn) => throw new NotImplementedException();
}
