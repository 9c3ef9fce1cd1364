/*
 * Manages links between records of different modules. It reads which association configs apply to
 * a source module, upserts links, deactivates links that are not kept, and lists links in both
 * directions. It also reads or rewrites a record's checks JSON in a table named by
 * module_table_configs. Links are switched between status 1 and 0 rather than deleted, so every
 * link read filters on status = 1. OpenAsync opens a closed connection but never closes it;
 * closing is left to the caller.
 */
using System.Data;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

/// <summary>
/// Every method works on the connection it is given (opened here when closed) and the given transaction.
/// </summary>
public class ModuleRecordAssociationsRepo
{
    /// <summary>
    /// The connection argument is not stored; each method takes its own connection parameter
    /// instead.
    /// </summary>
    public ModuleRecordAssociationsRepo(MySqlConnection conn)
    {
    }

    /// <summary>
    /// Category-scoped and generic (category_id NULL) configs; a null category matches only generic ones.
    /// </summary>
    public async Task<List<OrgModuleAssociationConfigDbo>> GetActiveConfigsBySourceModuleAsync(int orgId, int sourceModuleId, int? categoryId, MySqlConnection conn, MySqlTransaction transaction)
    {
        // With a null category, category_id = NULL is never true in SQL, so only generic rows
        // match. With category 7, rows whose category_id is NULL or 7 come back, ordered by id.
        var rows = await (await OpenAsync(conn)).QueryAsync<OrgModuleAssociationConfigDbo>(
            @"SELECT id AS Id, organisation_id AS OrganisationId, source_module_id AS SourceModuleId,
                     target_module_id AS TargetModuleId, category_id AS CategoryId, section_id AS SectionId, check_id AS CheckId
              FROM org_module_association_configs
              WHERE organisation_id = @OrgId AND source_module_id = @SourceModuleId AND status = 1
                AND (category_id IS NULL OR category_id = @CategoryId)
              ORDER BY id",
            new { OrgId = orgId, SourceModuleId = sourceModuleId, CategoryId = categoryId }, transaction);
        return rows.ToList();
    }

    /// <summary>
    /// Inserts each link, or reactivates and refreshes the existing one (same config, source and
    /// target record).
    /// </summary>
    public async Task UpsertAssociationsAsync(List<ModuleRecordAssociationDbo> associations, MySqlConnection conn, MySqlTransaction? transaction)
    {
        // Relies on a unique key over config, source and target record. On a duplicate, created_by
        // and created_on are kept while status, section, check and the modified fields are
        // updated. Dapper runs the statement once per element, so an empty list does nothing.
        await (await OpenAsync(conn)).ExecuteAsync(
            @"INSERT INTO module_record_associations
                (organisation_id, association_config_id, source_module_id, source_record_id, target_module_id, target_record_id,
                 section_id, check_id, status, created_by, created_on, modified_by, modified_on)
              VALUES (@OrganisationId, @AssociationConfigId, @SourceModuleId, @SourceRecordId, @TargetModuleId, @TargetRecordId,
                 @SectionId, @CheckId, 1, @CreatedBy, UTC_TIMESTAMP(), @ModifiedBy, UTC_TIMESTAMP())
              ON DUPLICATE KEY UPDATE status = 1, section_id = VALUES(section_id), check_id = VALUES(check_id),
                 modified_by = VALUES(modified_by), modified_on = UTC_TIMESTAMP()",
            associations, transaction);
    }

    /// <summary>
    /// Deactivates every active link of this config and source record whose target is not kept.
    /// </summary>
    public async Task DeactivateStaleAssociationsAsync(int associationConfigId, int sourceModuleId, int sourceRecordId, List<int> keepTargetRecordIds, int modifiedBy, MySqlConnection conn, MySqlTransaction transaction)
    {
        // Only active rows are touched, so rows that are already inactive keep their modified
        // fields.
        var sql = @"UPDATE module_record_associations
                    SET status = 0, modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
                    WHERE association_config_id = @ConfigId AND source_module_id = @SourceModuleId
                      AND source_record_id = @SourceRecordId AND status = 1";
        // With an empty keep list the NOT IN clause is left out, so every active link of this
        // config and source record is deactivated. For example, with active targets 3, 5 and 8 and
        // a keep list of [5], targets 3 and 8 go to status 0.
        if (keepTargetRecordIds.Count > 0)
            sql += " AND target_record_id NOT IN @Keep";
        await (await OpenAsync(conn)).ExecuteAsync(sql,
            new { ConfigId = associationConfigId, SourceModuleId = sourceModuleId, SourceRecordId = sourceRecordId, Keep = keepTargetRecordIds, ModifiedBy = modifiedBy },
            transaction);
    }

    /// <summary>
    /// Active links from the given source records. The association table is the only list of links here,
    /// so preferAssociatedList does not change the result.
    /// </summary>
    public async Task<List<ModuleAssociationLinkDto>> FetchAssociationLinksAsync(int orgId, int sourceModuleId, List<int> sourceRecordIds, MySqlConnection conn, bool preferAssociatedList)
    {
        // Returns early on an empty id list, so no query ever runs with an empty IN list.
        if (sourceRecordIds.Count == 0) return new List<ModuleAssociationLinkDto>();
        // The query is not filtered by config and has no ORDER BY, so the order is not defined. A
        // target linked from two of the sources appears twice.
        var rows = await (await OpenAsync(conn)).QueryAsync<ModuleAssociationLinkDto>(
            @"SELECT target_module_id AS TargetModuleId, target_record_id AS TargetRecordId
              FROM module_record_associations
              WHERE organisation_id = @OrgId AND source_module_id = @ModuleId AND source_record_id IN @RecordIds AND status = 1",
            new { OrgId = orgId, ModuleId = sourceModuleId, RecordIds = sourceRecordIds });
        return rows.ToList();
    }

    /// <summary>
    /// Active links pointing at the given records, with the other (source) side reported as target.
    /// </summary>
    public async Task<List<ModuleAssociationLinkDto>> FetchReverseAssociationLinksAsync(int orgId, int sourceModuleId, List<int> sourceRecordIds, MySqlConnection conn)
    {
        if (sourceRecordIds.Count == 0) return new List<ModuleAssociationLinkDto>();
        // The columns are swapped so callers read the other side the same way. A link from module
        // 3 record 10 to module 6 record 20, queried with module 6 and record 20, gives
        // TargetModuleId 3 and TargetRecordId 10.
        var rows = await (await OpenAsync(conn)).QueryAsync<ModuleAssociationLinkDto>(
            @"SELECT source_module_id AS TargetModuleId, source_record_id AS TargetRecordId
              FROM module_record_associations
              WHERE organisation_id = @OrgId AND target_module_id = @ModuleId AND target_record_id IN @RecordIds AND status = 1",
            new { OrgId = orgId, ModuleId = sourceModuleId, RecordIds = sourceRecordIds });
        return rows.ToList();
    }

    public static async Task<ModuleTableConfigDbo?> GetChecksTableConfigByModuleAsync(int moduleId, MySqlConnection conn)
    {
        // Returns null when the module has no row; the returned names feed the two checks JSON
        // methods below.
        return await (await OpenAsync(conn)).QueryFirstOrDefaultAsync<ModuleTableConfigDbo>(
            @"SELECT checks_table AS ChecksTable, checks_id_column AS ChecksIdColumn, checks_json_column AS ChecksJsonColumn
              FROM module_table_configs WHERE module_id = @ModuleId",
            new { ModuleId = moduleId });
    }

    /// <summary>Table and column names come from module_table_configs.</summary>
    public static async Task<string?> GetSourceChecksJsonAsync(string checksTable, string checksIdColumn, string checksJsonColumn, int recordId, int orgId, MySqlConnection conn)
    {
        // The names are spliced into the SQL text inside backticks, not bound as parameters. The
        // result is null when no row matches the record and organisation.
        return await (await OpenAsync(conn)).ExecuteScalarAsync<string?>(
            $"SELECT `{checksJsonColumn}` FROM `{checksTable}` WHERE `{checksIdColumn}` = @RecordId AND organisation_id = @OrgId LIMIT 1",
            new { RecordId = recordId, OrgId = orgId });
    }

    public static async Task UpdateSourceChecksJsonAsync(string checksTable, string checksIdColumn, string checksJsonColumn, int recordId, int orgId, string checksJson, int modifiedBy, MySqlConnection conn)
    {
        // Expects the named table to have organisation_id, modified_by and modified_on columns. It
        // runs without a transaction and replaces the whole JSON text.
        await (await OpenAsync(conn)).ExecuteAsync(
            $@"UPDATE `{checksTable}` SET `{checksJsonColumn}` = @ChecksJson, modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
               WHERE `{checksIdColumn}` = @RecordId AND organisation_id = @OrgId",
            new { ChecksJson = checksJson, ModifiedBy = modifiedBy, RecordId = recordId, OrgId = orgId });
    }

    private static async Task<MySqlConnection> OpenAsync(MySqlConnection conn)
    {
        // Opening only when the connection is not already open lets a caller's open connection,
        // and its pending transaction, be reused.
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();
        return conn;
    }
}
