/*
 * Validates inspection categories, reads their short codes and existing uids, and inserts
 * inspection records and their checks. Everything runs on one connection that the caller supplies
 * and owns.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class InspectionV2Repo
{
    private readonly MySqlConnection _conn;

    public InspectionV2Repo(MySqlConnection conn)
    {
        _conn = conn;
    }

    /// <summary>
    /// A COUNT above zero means the category exists, is active and belongs to this organisation and
    /// module. This is the same filter the short-code lookup uses.
    /// </summary>
    public async Task<bool> IsValidInspectionCategoryIdAsync(int orgId, int categoryId, int moduleId) =>
        await _conn.ExecuteScalarAsync<int>(
            @"SELECT COUNT(*) FROM category_configurations
              WHERE id = @CategoryId AND organisation_id = @OrgId AND module_id = @ModuleId AND status = 1",
            new { OrgId = orgId, CategoryId = categoryId, ModuleId = moduleId }) > 0;

    public Task<string?> GetInspectionCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) =>
        ModuleRecordSql.GetCategoryShortCodeAsync(_conn, orgId, categoryId, moduleId);

    public Task<List<string>> GetExistingInspectionV2UidsAsync(int orgId) =>
        ModuleRecordSql.GetUidsAsync(_conn, "inspection_v2", orgId);

    public Task<int> InsertInspectionV2Async(InspectionV2Dbo record, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "inspection_v2", record, transaction);

    public Task InsertInspectionV2ChecksAsync(InspectionV2ChecksDbo checks, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "inspection_v2_checks", checks, transaction);
}
