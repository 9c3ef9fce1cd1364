/*
 * Reads association links and module names from MySQL, opening a new connection for each call from
 * the "DBConnection" connection string. Linked IDs come from merging the forward and reverse
 * association links of one source record, then keeping only links that land in the requested
 * target module.
 */
using Microsoft.Extensions.Configuration;
using TELMEVO.ModuleTriggerEngine.Repositories.Interfaces;

namespace TELMEVO.ModuleTriggerEngine.Repositories;

public class LinkedRecordRepository : ILinkedRecordRepository
{
    /// <summary>
    /// Empty when configuration has no "DBConnection" entry, so construction itself never fails on
    /// a missing setting.
    /// </summary>
    private readonly string _connectionString;

    public LinkedRecordRepository(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
    }

    public async Task<List<int>> GetLinkedRecordIdsAsync(int orgId, int sourceModuleId, int sourceRecordId, int targetModuleId)
    {
        using var conn = new MySql.Data.MySqlClient.MySqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        var repo = new IncidentReporter.DAL.Repositories.ModuleRecordAssociationsRepo(conn);
        var sourceRecordIds = new List<int> { sourceRecordId };

        // Both lookups reuse the one open connection and take the single source record, so the
        // merged result covers associations stored in either direction.
        var forward = await repo.FetchAssociationLinksAsync(
            orgId, sourceModuleId, sourceRecordIds, conn, preferAssociatedList: false)
            .ConfigureAwait(false);

        var reverse = await repo.FetchReverseAssociationLinksAsync(
            orgId, sourceModuleId, sourceRecordIds, conn)
            .ConfigureAwait(false);

        // Keeps links into targetModuleId with a positive record ID and removes repeats, e.g.
        // links (5,7), (5,9), (5,9), (5,0), (6,3) with target 5 give [7, 9].
        return forward
            .Concat(reverse)
            .Where(link => link.TargetModuleId == targetModuleId && link.TargetRecordId > 0)
            .Select(link => link.TargetRecordId)
            .Distinct()
            .ToList();
    }

    public async Task<string?> GetModuleNameAsync(int moduleId)
    {
        using var conn = new MySql.Data.MySqlClient.MySqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        using var cmd = new MySql.Data.MySqlClient.MySqlCommand(
            "SELECT name FROM acm_modules WHERE id = @ModuleId LIMIT 1;", conn);
        cmd.Parameters.AddWithValue("@ModuleId", moduleId);

        var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
        // Null covers two cases: no matching row, and a row whose name is NULL.
        return result == null || result == DBNull.Value ? null : Convert.ToString(result);
    }
}
