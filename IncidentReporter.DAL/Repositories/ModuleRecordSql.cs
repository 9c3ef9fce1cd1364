/*
 * Builds the shared SQL for the module record repositories: single and repeated inserts that
 * return new ids, uid lists per organisation, and the category short-code lookup. Table and column
 * names are spliced into the SQL text in backticks.
 */
using System.Data;
using System.Text.RegularExpressions;
using Dapper;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

/// <summary>
/// SQL shared by the module record repositories. A row's columns are the snake_case names of its
/// properties (enums are stored as int); a closed connection is opened (Dapper does so for reads).
/// </summary>
internal static class ModuleRecordSql
{
    public static async Task<int> InsertAsync(MySqlConnection conn, string table, object row, MySqlTransaction? transaction)
    {
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();
        var props = row.GetType().GetProperties();
        // Every public property becomes a column, null ones included. The INSERT and SELECT
        // LAST_INSERT_ID run as one batch, so the scalar returned is the new id.
        var sql = $"INSERT INTO `{table}` ({string.Join(", ", props.Select(p => Snake(p.Name)))}) " +
                  $"VALUES ({string.Join(", ", props.Select(p => "@" + p.Name))}); SELECT LAST_INSERT_ID();";
        return await conn.ExecuteScalarAsync<int>(sql, row, transaction);
    }

    public static async Task<List<int>> InsertAllAsync<T>(MySqlConnection conn, string table, IEnumerable<T> rows, MySqlTransaction? transaction) where T : class
    {
        var ids = new List<int>();
        // Inserts one row per round trip with ids in input order, and empty input gives an empty
        // list. A failure stops the loop with the earlier rows already inserted.
        foreach (var row in rows) ids.Add(await InsertAsync(conn, table, row, transaction));
        return ids;
    }

    public static async Task<List<string>> GetUidsAsync(MySqlConnection conn, string table, int orgId, string uidColumn = "uid") =>
        (await conn.QueryAsync<string>(
            $"SELECT `{uidColumn}` FROM `{table}` WHERE organisation_id = @OrgId AND `{uidColumn}` IS NOT NULL",
            new { OrgId = orgId })).ToList();

    public static Task<string?> GetCategoryShortCodeAsync(MySqlConnection conn, int orgId, int categoryId, int moduleId) =>
        conn.ExecuteScalarAsync<string?>(
            @"SELECT short_code FROM category_configurations
              WHERE id = @CategoryId AND organisation_id = @OrgId AND module_id = @ModuleId AND status = 1",
            new { OrgId = orgId, CategoryId = categoryId, ModuleId = moduleId });

    /// <summary>
    /// Adds an underscore before a capital that follows a lowercase letter or digit.
    /// CreatedByPicture becomes created_by_picture, while a run of capitals such as UID stays
    /// joined.
    /// </summary>
    private static string Snake(string name) => Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant();
}
