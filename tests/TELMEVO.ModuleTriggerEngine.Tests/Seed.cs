using Dapper;
using MySql.Data.MySqlClient;

namespace TELMEVO.ModuleTriggerEngine.Tests;

/// <summary>Test data: rows written as anonymous objects whose property names are the column names.</summary>
public static class Seed
{
    /// <summary>Inserts the row into the table and returns its new id.</summary>
    public static Task<int> InsertAsync(MySqlConnection db, string table, object row)
        => InsertAsync(db, table, row.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(row)));

    public static async Task<int> InsertAsync(MySqlConnection db, string table, Dictionary<string, object?> row)
        => await db.ExecuteScalarAsync<int>(
            $"INSERT INTO {table} ({string.Join(", ", row.Keys)}) VALUES ({string.Join(", ", row.Keys.Select(c => "@" + c))}); SELECT LAST_INSERT_ID()",
            new DynamicParameters(row));

    /// <summary>
    /// A new organisation (short code ORG, UTC) with its page flags (UID-format options), a site (short code
    /// SITE) and a user with ACM role 3. Returns (orgId, siteId, userId).
    /// </summary>
    public static async Task<(int OrgId, int SiteId, int UserId)> TenantAsync(MySqlConnection db, string? pageFlags = null)
    {
        var orgId = await InsertAsync(db, "organisations",
            new { name = "Test org", organisation_short_code = "ORG", sub_domain = "test", time_zone = "UTC", status = 1 });
        await InsertAsync(db, "organisation_preferences", new { organisation_id = orgId, page_flags = pageFlags ?? "[]" });
        var siteId = await InsertAsync(db, "locations", new { organisation_id = orgId, name = "Plant", site_short_code = "SITE", status = 1 });
        var userId = await InsertAsync(db, "users", new { user_name = "Test User", first_name = "Test", last_name = "User" });
        await InsertAsync(db, "user_organisation", new { user_id = userId, organisation_id = orgId, is_active = 1 });
        await InsertAsync(db, "user_acm_roles", new { user_id = userId, acm_role_id = 3, organisation_id = orgId });
        return (orgId, siteId, userId);
    }

    /// <summary>An active create_record config from the source to the target module, with its field mappings.</summary>
    public static async Task<int> CreateRecordConfigAsync(MySqlConnection db, int orgId, int sourceModuleId, int targetModuleId,
        params object[] fieldMappings)
    {
        var configId = await InsertAsync(db, "org_module_trigger_configs", new
        {
            organisation_id = orgId, name = "test config", source_module_id = sourceModuleId, trigger_event = "created",
            target_module_id = targetModuleId, status = 1, action_type = "create_record"
        });
        foreach (var mapping in fieldMappings)
        {
            var row = mapping.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(mapping));
            row["trigger_config_id"] = configId;
            row["status"] = 1;
            await InsertAsync(db, "org_module_trigger_field_mappings", row);
        }
        return configId;
    }
}
