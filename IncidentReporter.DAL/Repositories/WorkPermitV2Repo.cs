/*
 * Reads existing work permit uids and category short codes, and inserts permits, job types and
 * checks through ModuleRecordSql, on the caller's connection and transaction.
 */
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class WorkPermitV2Repo
{
    /// <summary>
    /// Caller-owned connection; the Task-returning methods run on it, so their calls must not
    /// overlap.
    /// </summary>
    private readonly MySqlConnection _conn;

    public WorkPermitV2Repo(MySqlConnection conn)
    {
        _conn = conn;
    }

    public Task<List<string>> GetExistingWorkPermitV2UidsAsync(int orgId) =>
        ModuleRecordSql.GetUidsAsync(_conn, "work_permits_v2", orgId);

    /// <summary>
    /// Takes the module id because the category lookup is scoped by organisation and module as well
    /// as category.
    /// </summary>
    public Task<string?> GetWorkPermitCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) =>
        ModuleRecordSql.GetCategoryShortCodeAsync(_conn, orgId, categoryId, moduleId);

    public Task<int> InsertWorkPermitV2Async(WorkPermitV2Dbo record, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "work_permits_v2", record, transaction);

    public Task InsertWorkPermitV2JobTypesAsync(List<WorkPermitV2JobTypeDbo> jobTypes, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAllAsync(_conn, "work_permits_v2_job_types", jobTypes, transaction);

    public Task InsertWorkPermitV2ChecksAsync(WorkPermitV2ChecksDbo checks, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "work_permits_v2_checks", checks, transaction);
}
