/*
 * Reads existing breakdown maintenance uids and inserts a record and its checks row through
 * ModuleRecordSql, on one connection that the caller creates and owns. The record insert returns
 * the new id from LAST_INSERT_ID. The given transaction must belong to that same connection.
 */
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class BreakdownMaintenanceRepo
{
    private readonly MySqlConnection _conn;

    public BreakdownMaintenanceRepo(MySqlConnection conn)
    {
        _conn = conn;
    }

    public Task<List<string>> GetExistingBreakdownMaintenanceUidsAsync(int orgId) =>
        ModuleRecordSql.GetUidsAsync(_conn, "breakdown_maintenance", orgId);

    public Task<int> InsertBreakdownMaintenanceAsync(BreakdownMaintenanceDbo record, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "breakdown_maintenance", record, transaction);

    public Task InsertBreakdownMaintenanceChecksAsync(BreakdownMaintenanceChecksDbo checks, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "breakdown_maintenance_checks", checks, transaction);
}
