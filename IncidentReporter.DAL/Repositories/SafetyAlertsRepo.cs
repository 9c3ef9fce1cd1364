/*
 * Reads and writes safety alerts. Lookups open their own connection, while the three inserts take
 * the caller's connection and transaction. An alert, its checks and its assignees can therefore be
 * written in one transaction.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class SafetyAlertsRepo
{
    private readonly string _connectionString;

    public SafetyAlertsRepo(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Uses its own short-lived connection, so it cannot see rows inserted in an open, uncommitted
    /// transaction on another connection.
    /// </summary>
    public async Task<List<string>> GetExistingSafetyAlertUids(int orgId)
    {
        using var conn = new MySqlConnection(_connectionString);
        return await ModuleRecordSql.GetUidsAsync(conn, "safety_alerts", orgId);
    }

    public Task<int> InsertSafetyAlertAsync(SafetyAlertsDbo alert, MySqlConnection conn, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(conn, "safety_alerts", alert, transaction);

    public Task InsertSafetyAlertChecksAsync(SafetyAlertChecksDbo checks, MySqlConnection conn, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(conn, "safety_alerts_checks", checks, transaction);

    public Task InsertSafetyAlertAssigneesAsync(List<SafetyAlertsAssigneesDbo> assignees, MySqlConnection conn, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAllAsync(conn, "safety_alerts_assignees", assignees, transaction);

    public async Task<List<SafetyAlertUserDbo>> GetUsersByIdsAsync(List<int> userIds)
    {
        using var conn = new MySqlConnection(_connectionString);
        // Dapper expands the list into one IN parameter per id. Only user_name is filled on each
        // result, and the order of rows is not tied to the order of ids.
        return (await conn.QueryAsync<SafetyAlertUserDbo>(
            "SELECT user_name AS UserName FROM users WHERE id IN @Ids", new { Ids = userIds })).ToList();
    }
}
