/*
 * Looks up modules in acm_modules by name, and an organisation's custom display name for one. Each
 * call opens its own connection.
 */
using Dapper;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class OsmoguardRepo
{
    private readonly string _connectionString;

    public OsmoguardRepo(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>0 when no module has that name.</summary>
    public int GetAcmModuleIdByModuleName(string moduleName)
    {
        using var conn = new MySqlConnection(_connectionString);
        return conn.ExecuteScalar<int?>(
            "SELECT id FROM acm_modules WHERE name = @ModuleName LIMIT 1", new { ModuleName = moduleName }) ?? 0;
    }

    public string? GetCustomNameForModuleByModuleName(int orgId, string moduleName)
    {
        using var conn = new MySqlConnection(_connectionString);
        // Null when the organisation has no custom name for the module, or the name matches no
        // module.
        return conn.ExecuteScalar<string?>(
            @"SELECT c.custom_name FROM org_module_custom_names c
              JOIN acm_modules m ON m.id = c.module_id
              WHERE c.organisation_id = @OrgId AND m.name = @ModuleName LIMIT 1",
            new { OrgId = orgId, ModuleName = moduleName });
    }
}
