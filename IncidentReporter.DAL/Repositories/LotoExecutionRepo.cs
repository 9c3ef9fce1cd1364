/*
 * Reads loto execution uids and category short codes, and inserts execution and checks rows, all
 * on one stored connection.
 */
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class LotoExecutionRepo
{
    private readonly MySqlConnection _conn;

    /// <summary>Reads run on a connection of their own (opened and closed per call).</summary>
    public LotoExecutionRepo(string connectionString)
    {
        _conn = new MySqlConnection(connectionString);
    }

    /// <summary>
    /// The caller owns this connection, and any transaction passed to the inserts must come from
    /// it.
    /// </summary>
    public LotoExecutionRepo(MySqlConnection conn)
    {
        _conn = conn;
    }

    public Task<List<string>> GetExistingLotoExecutionUidsAsync(int orgId) =>
        ModuleRecordSql.GetUidsAsync(_conn, "loto_execution", orgId);

    /// <summary>
    /// Returns null when the category is missing, inactive, or outside this organisation and
    /// module.
    /// </summary>
    public Task<string?> GetLotoExecutionCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) =>
        ModuleRecordSql.GetCategoryShortCodeAsync(_conn, orgId, categoryId, moduleId);

    /// <summary>
    /// Returns the new row id from LAST_INSERT_ID.
    /// </summary>
    public Task<int> InsertLotoExecutionAsync(LotoExecutionDbo record, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "loto_execution", record, transaction);

    public Task InsertLotoExecutionChecksAsync(LotoExecutionChecksDbo checks, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "loto_execution_checks", checks, transaction);
}
