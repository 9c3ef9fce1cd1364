using Dapper;
using TELMEVO.ModuleTriggerEngine.Contracts;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class LotoExecutionTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_of_the_target_type_creates_a_loto_execution_with_checks_audit_log_and_associations()
    {
        await using var db = engine.Db();
        var (orgId, siteId, userId) = await Seed.TenantAsync(db,
            "[{\"LotoExecutionUIDFormatOptions\":{\"Attributes\":[\"LotoExecution_SSC\",\"SiteShortCode\",\"FiveDigitSerialNumber\"]}}]");
        var categoryId = await Seed.InsertAsync(db, "category_configurations", new
        {
            organisation_id = orgId, module_id = 8, name = "Isolation", short_code = "ISO", status = 1,
            configuration = "[{\"Id\":3,\"Checks\":[{\"Id\":\"3_devices\",\"Type\":\"module-association\",\"Value\":null}]}]"
        });
        // Generic: every module-association check of any category.
        var assocConfigId = await Seed.InsertAsync(db, "org_module_association_configs",
            new { organisation_id = orgId, source_module_id = 8, target_module_id = 7, status = 1 });
        var configId = await Seed.CreateRecordConfigAsync(db, orgId, 3, 8,
            new { source_type = "static_value", source_static_value = siteId.ToString(), target_type = "db_column", target_db_column = "site_id" },
            new { source_type = "check_value", source_check_id = "devices", target_type = "check_value", target_section_id = 3, target_check_id = "3_devices" });
        await db.ExecuteAsync("UPDATE org_module_trigger_configs SET target_module_type_id = @categoryId WHERE id = @configId", new { categoryId, configId });

        await engine.RouteAsync(new ModuleTriggerEventDto
        {
            OrgId = orgId, SourceModuleId = 3, SourceRecordId = 503, TriggerEvent = "created", CurrentUserId = userId,
            SourceChecksJson = "{\"Sections\":[{\"Id\":1,\"Checks\":[{\"Id\":\"devices\",\"Value\":[701]}]}]}"
        });

        var record = await db.QuerySingleAsync<(int Id, int CategoryId, string Uid, string State, int StateTypeId)>(
            "SELECT id, category_id, uid, loto_execution_state, loto_execution_state_type_id FROM loto_execution WHERE organisation_id = @orgId",
            new { orgId });
        Assert.Equal((categoryId, "LotoExecution/SITE/00001", "Draft", 1), (record.CategoryId, record.Uid, record.State, record.StateTypeId));
        var checks = await db.QuerySingleAsync<string>("SELECT checks FROM loto_execution_checks WHERE loto_execution_id = @Id", new { record.Id });
        Assert.Contains("\"Sections\":[{\"Id\":3,", checks);
        Assert.Equal(1, await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM audit_log_history WHERE organisation_id = @orgId AND module_id = 8 AND entity_id = @Id", new { orgId, record.Id }));
        Assert.Equal(701, await db.ExecuteScalarAsync<int>(
            "SELECT target_record_id FROM module_record_associations WHERE association_config_id = @assocConfigId AND source_record_id = @Id " +
            "AND source_module_id = 8 AND target_module_id = 7 AND status = 1", new { assocConfigId, record.Id }));
    }
}
