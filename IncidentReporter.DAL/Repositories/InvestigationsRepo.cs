/*
 * Reads investigation uids and the FIR linked to an investigation, and inserts investigation and
 * checks rows on the caller's connection and transaction. Reads open a connection of their own.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class InvestigationsRepo
{
    private readonly string _connectionString;

    public InvestigationsRepo(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<List<string>> GetExistingInvestigationsUidsAsync(int orgId)
    {
        using var conn = new MySqlConnection(_connectionString);
        // This table keeps its uid in investigation_uid instead of the default uid column.
        return await ModuleRecordSql.GetUidsAsync(conn, "investigations", orgId, "investigation_uid");
    }

    public Task<int> InsertInvestigationAsync(InvestigationDbo investigation, MySqlConnection conn, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(conn, "investigations", investigation, transaction);

    public Task InsertInvestigationChecksAsync(InvestigationChecksDbo checks, MySqlConnection conn, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(conn, "investigations_checks", checks, transaction);

    /// <summary>
    /// The oldest active link between the investigation and a FIR, in either direction.
    /// </summary>
    public async Task<int?> GetAssociatedFirIdAsync(int orgId, int investigationId, int investigationModuleId, int firModuleId)
    {
        using var conn = new MySqlConnection(_connectionString);
        // The IF returns whichever side is the FIR. A link from FIR 12 to investigation 40 yields
        // source_record_id 12, and a link from investigation 40 to FIR 12 yields target_record_id
        // 12. The result is null when no active link exists.
        return await conn.ExecuteScalarAsync<int?>(
            @"SELECT IF(source_module_id = @FirModuleId, source_record_id, target_record_id)
              FROM module_record_associations
              WHERE organisation_id = @OrgId AND status = 1
                AND ((source_module_id = @FirModuleId AND target_module_id = @InvModuleId AND target_record_id = @InvId)
                  OR (source_module_id = @InvModuleId AND source_record_id = @InvId AND target_module_id = @FirModuleId))
              ORDER BY id LIMIT 1",
            new { OrgId = orgId, InvId = investigationId, InvModuleId = investigationModuleId, FirModuleId = firModuleId });
    }
}
