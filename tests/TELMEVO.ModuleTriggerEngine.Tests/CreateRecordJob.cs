using Dapper;
using TELMEVO.ModuleTriggerEngine.Contracts;

namespace TELMEVO.ModuleTriggerEngine.Tests;

/// <summary>
/// A create_record job from an Investigations record into a target module, run through the router: tenant with
/// the module's UID format, a category (short code CAT) whose template has a text check and a module-association
/// check, an association config for the target module, and the trigger config mapping the source record into both.
/// </summary>
public static class CreateRecordJob
{
    public const int SourceModuleId = 5;

    private const string Template = """
        {"Sections":[{"Id":1,"Checks":[{"Id":"1_1","Type":"text","Value":null},{"Id":"1_2","Type":"module-association","Value":null}]}]}
        """;

    /// <summary>Returns the tenant and source record; the new record carries "Pump failure" in check 1_1 and the source record in 1_2.</summary>
    public static async Task<(int OrgId, int SourceRecordId)> RunAsync(EngineFixture engine, int targetModuleId,
        string uidFormatKey, string typeShortCodeAttribute)
    {
        await using var db = engine.Db();
        var (orgId, siteId, userId) = await Seed.TenantAsync(db,
            $"[{{\"{uidFormatKey}\":{{\"Attributes\":[\"OrganisationShortCode\",\"SiteShortCode\",\"{typeShortCodeAttribute}\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}}}]");
        var categoryId = await Seed.InsertAsync(db, "category_configurations", new
        {
            organisation_id = orgId, module_id = targetModuleId, name = "Category", short_code = "CAT", configuration = Template, status = 1
        });
        await Seed.InsertAsync(db, "org_module_association_configs", new
        {
            organisation_id = orgId, source_module_id = targetModuleId, target_module_id = SourceModuleId, category_id = categoryId, status = 1
        });
        await Seed.CreateRecordConfigAsync(db, orgId, SourceModuleId, targetModuleId,
            new { source_type = "static_value", source_static_value = categoryId.ToString(), target_type = "db_column", target_db_column = "category_id" },
            new { source_type = "db_column", source_db_column = "title", target_type = "check_value", target_section_id = 1, target_check_id = "1_1" },
            new { source_type = "db_column", source_db_column = "id", target_type = "check_value", target_section_id = 1, target_check_id = "1_2" });

        var sourceRecordId = 700000 + orgId;
        await engine.RouteAsync(new ModuleTriggerEventDto
        {
            OrgId = orgId, SourceModuleId = SourceModuleId, SourceRecordId = sourceRecordId, TriggerEvent = "created", CurrentUserId = userId,
            SourceDbColumns = new() { ["uid"] = "INV-1", ["site_id"] = siteId.ToString(), ["title"] = "Pump failure" }
        });
        return (orgId, sourceRecordId);
    }

    /// <summary>The audit log rows and the association rows found in the checks of the new record.</summary>
    public static async Task<(int AuditRows, List<int> Associated)> TraceAsync(EngineFixture engine, int orgId, int moduleId, int recordId)
    {
        await using var db = engine.Db();
        var audit = await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM audit_log_history WHERE organisation_id = @orgId AND module_id = @moduleId AND entity_id = @recordId",
            new { orgId, moduleId, recordId });
        var associated = (await db.QueryAsync<int>(
            "SELECT target_record_id FROM module_record_associations WHERE organisation_id = @orgId AND source_module_id = @moduleId " +
            "AND source_record_id = @recordId AND target_module_id = @SourceModuleId AND status = 1",
            new { orgId, moduleId, recordId, SourceModuleId })).ToList();
        return (audit, associated);
    }
}
