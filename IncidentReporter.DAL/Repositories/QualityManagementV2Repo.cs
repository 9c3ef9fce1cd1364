/*
 * Reads existing quality management uids and inserts records and their checks through
 * ModuleRecordSql, on a connection and transaction the caller supplies.
 */
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class QualityManagementV2Repo
{
    /// <summary>
    /// Caller-owned; never disposed here.
    /// </summary>
    private readonly MySqlConnection _conn;

    public QualityManagementV2Repo(MySqlConnection conn)
    {
        _conn = conn;
    }

    public Task<List<string>> GetExistingQualityManagementV2Uids(int orgId) =>
        ModuleRecordSql.GetUidsAsync(_conn, "quality_management", orgId);

    public Task<int> InsertQualityManagementV2Async(QualityManagementV2Dbo record, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "quality_management", record, transaction);

    public Task InsertQualityManagementChecksV2Async(QualityManagementChecksV2Dbo checks, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "quality_management_checks", checks, transaction);
}
