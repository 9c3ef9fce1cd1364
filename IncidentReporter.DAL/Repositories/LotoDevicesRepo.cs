/*
 * Reads loto device uids and category short codes, and inserts device and checks rows, all on one
 * stored connection.
 */
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class LotoDevicesRepo
{
    private readonly MySqlConnection _conn;

    /// <summary>Reads run on a connection of their own (opened and closed per call).</summary>
    public LotoDevicesRepo(string connectionString)
    {
        _conn = new MySqlConnection(connectionString);
    }

    /// <summary>
    /// The caller owns this connection, and any transaction passed to the inserts must come from
    /// it.
    /// </summary>
    public LotoDevicesRepo(MySqlConnection conn)
    {
        _conn = conn;
    }

    public Task<List<string>> GetExistingLotoDevicesUidsAsync(int orgId) =>
        ModuleRecordSql.GetUidsAsync(_conn, "loto_devices", orgId);

    /// <summary>
    /// Returns null when the category is missing, inactive, or outside this organisation and
    /// module.
    /// </summary>
    public Task<string?> GetLotoDevicesCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) =>
        ModuleRecordSql.GetCategoryShortCodeAsync(_conn, orgId, categoryId, moduleId);

    public Task<int> InsertLotoDevicesAsync(LotoDevicesDbo record, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "loto_devices", record, transaction);

    public Task InsertLotoDevicesChecksAsync(LotoDevicesChecksDbo checks, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "loto_devices_checks", checks, transaction);
}
