using Dapper;
using TELMEVO.ModuleTriggerEngine.Contracts;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class SafetyAlertsCreationTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_safety_alert_with_assignees_checks_audit_and_association()
    {
        await using var db = engine.Db();
        var (orgId, siteId, userId) = await Seed.TenantAsync(db);
        var categoryId = await Seed.InsertAsync(db, "category_configurations", new
        {
            organisation_id = orgId, module_id = 11, name = "Fire Safety", status = 1,
            configuration = "{\"Sections\":[{\"Id\":1,\"Checks\":[" +
                "{\"Id\":\"1_desc\",\"Type\":\"text\",\"Check\":\"Alert Description\",\"Value\":null}," +
                "{\"Id\":\"1_fir\",\"Type\":\"module-association\",\"Check\":\"FIR\",\"Value\":null,\"CheckConfiguration\":{\"ModuleAssociationConfiguration\":{\"targetModuleId\":3}}}]}]}"
        });
        var assocConfigId = await Seed.InsertAsync(db, "org_module_association_configs", new
        {
            organisation_id = orgId, source_module_id = 11, target_module_id = 3, category_id = categoryId, status = 1
        });
        await Seed.CreateRecordConfigAsync(db, orgId, 3, 11,
            new { source_type = "db_column", source_db_column = "site_id", target_type = "db_column", target_db_column = "site_id" },
            new { source_type = "static_value", source_static_value = categoryId.ToString(), target_type = "db_column", target_db_column = "category_id" },
            new { source_type = "static_value", source_static_value = $"[{userId}]", target_type = "db_column", target_db_column = "assigned_to" },
            new { source_type = "check_value", source_check_id = "desc", target_type = "check_value", target_section_id = 1, target_check_id = "1_desc" },
            new { source_type = "db_column", source_db_column = "id", target_type = "check_value", target_section_id = 1, target_check_id = "1_fir" });

        await engine.RouteAsync(new ModuleTriggerEventDto
        {
            OrgId = orgId, SourceModuleId = 3, SourceRecordId = 4111, TriggerEvent = "created", CurrentUserId = userId,
            SourceDbColumns = new() { ["site_id"] = siteId.ToString() },
            SourceChecksJson = "[{\"Id\":1,\"Checks\":[{\"Id\":\"desc\",\"Value\":\"Blocked exit\"}]}]"
        });

        var alert = await db.QuerySingleAsync<(int Id, string Uid, string State, int StateType)>(
            "SELECT id, uid, alert_state, alert_state_type_id FROM safety_alerts WHERE organisation_id = @orgId", new { orgId });
        Assert.Equal(($"SA/ORG/SITE/FSX/{DateTime.UtcNow:yy}/00001", "Draft", 1), (alert.Uid, alert.State, alert.StateType));
        Assert.Contains("\"Value\":\"Blocked exit\"", await db.QuerySingleAsync<string>(
            "SELECT checks FROM safety_alerts_checks WHERE safety_alert_id = @Id", new { alert.Id }));
        Assert.Equal([userId], await db.QueryAsync<int>("SELECT assigned_to FROM safety_alerts_assignees WHERE safety_alert_id = @Id", new { alert.Id }));
        Assert.Contains("Test User", await db.QuerySingleAsync<string>(
            "SELECT new_value FROM audit_log_history WHERE organisation_id = @orgId AND module_id = 11 AND entity_id = @Id", new { orgId, alert.Id }));
        Assert.Equal([4111], await db.QueryAsync<int>(
            "SELECT target_record_id FROM module_record_associations WHERE association_config_id = @assocConfigId AND source_record_id = @Id",
            new { assocConfigId, alert.Id }));
    }
}
