/*
 * Reads FIR uids and details, and inserts FIR and checks rows. Reads use a connection of their
 * own; inserts use the caller's connection and transaction.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class FirRepo
{
    private readonly string _connectionString;

    public FirRepo(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<List<string>> GetExistingFirUids(int orgId)
    {
        using var conn = new MySqlConnection(_connectionString);
        return await ModuleRecordSql.GetUidsAsync(conn, "fir", orgId);
    }

    public Task<int> InsertFirAsync(FirDbo fir, MySqlConnection conn, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(conn, "fir", fir, transaction);

    public Task InsertFirChecksAsync(FirChecksDbo checks, MySqlConnection conn, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(conn, "fir_checks", checks, transaction);

    /// <summary>The FIR tables are fixed here, so firModuleId is not needed to find them.</summary>
    public async Task<FirDetailsDto?> GetFirDetailsByIdAsync(int orgId, int firModuleId, int firId)
    {
        using var conn = new MySqlConnection(_connectionString);
        // The LEFT JOIN keeps a FIR that has no checks and gives it a null ChecksString. With
        // several checks rows, ORDER BY c.id LIMIT 1 takes the lowest id. The result is null when
        // the FIR is not in the organisation.
        return await conn.QueryFirstOrDefaultAsync<FirDetailsDto>(
            @"SELECT c.checks AS ChecksString, f.fir_timestamp AS FirTimestamp
              FROM fir f
              LEFT JOIN fir_checks c ON c.fir_id = f.id AND c.organisation_id = f.organisation_id
              WHERE f.id = @FirId AND f.organisation_id = @OrgId
              ORDER BY c.id LIMIT 1",
            new { OrgId = orgId, FirId = firId });
    }
}
