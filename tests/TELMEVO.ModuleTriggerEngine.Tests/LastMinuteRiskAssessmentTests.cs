using Dapper;
using TELMEVO.ModuleTriggerEngine.Contracts;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class LastMinuteRiskAssessmentTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_an_lmra_with_checks_audit_log_and_associations()
    {
        await using var db = engine.Db();
        var (orgId, siteId, userId) = await Seed.TenantAsync(db,
            "[{\"LastMinuteRiskAssessmentUIDFormatOptions\":{\"Attributes\":[\"OrganisationShortCode\",\"SiteShortCode\"," +
            "\"LastMinuteRiskAssessmentTypeShortCode\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}]");
        var categoryId = await Seed.InsertAsync(db, "category_configurations", new
        {
            organisation_id = orgId, module_id = 6, name = "Work at height", short_code = "WAH", status = 1,
            configuration = "{\"Sections\":[{\"SectionId\":1,\"Checks\":[{\"Id\":\"1_task\",\"Type\":\"text\",\"Value\":null}," +
                            "{\"Id\":\"1_fir\",\"Type\":\"module-association\",\"Value\":null}]}]}"
        });
        var assocConfigId = await Seed.InsertAsync(db, "org_module_association_configs",
            new { organisation_id = orgId, source_module_id = 6, target_module_id = 3, check_id = "1_fir", status = 1 });
        await Seed.CreateRecordConfigAsync(db, orgId, 3, 6,
            new { source_type = "static_value", source_static_value = siteId.ToString(), target_type = "db_column", target_db_column = "site_id" },
            new { source_type = "static_value", source_static_value = categoryId.ToString(), target_type = "db_column", target_db_column = "category_id" },
            new { source_type = "check_value", source_check_id = "task", target_type = "check_value", target_section_id = 1, target_check_id = "1_task" },
            new { source_type = "db_column", source_db_column = "id", target_type = "check_value", target_section_id = 1, target_check_id = "1_fir" });

        await engine.RouteAsync(new ModuleTriggerEventDto
        {
            OrgId = orgId, SourceModuleId = 3, SourceRecordId = 501, TriggerEvent = "created", CurrentUserId = userId,
            SourceChecksJson = "[{\"Id\":1,\"Checks\":[{\"Id\":\"task\",\"Value\":\"Roof repair\"}]}]"
        });

        var record = await db.QuerySingleAsync<(int Id, string Uid, string State, int StateTypeId)>(
            "SELECT id, uid, last_minute_risk_assessment_state, last_minute_risk_assessment_state_type_id " +
            "FROM last_minute_risk_assessment WHERE organisation_id = @orgId", new { orgId });
        Assert.Equal(("ORG/SITE/WAH/00001", "Draft", 1), (record.Uid, record.State, record.StateTypeId));
        var checks = await db.QuerySingleAsync<string>(
            "SELECT checks FROM last_minute_risk_assessment_checks WHERE last_minute_risk_assessment_id = @Id", new { record.Id });
        Assert.Contains("\"Value\":\"Roof repair\"", checks);
        Assert.Equal(1, await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM audit_log_history WHERE organisation_id = @orgId AND module_id = 6 AND entity_id = @Id", new { orgId, record.Id }));
        Assert.Equal(501, await db.ExecuteScalarAsync<int>(
            "SELECT target_record_id FROM module_record_associations WHERE association_config_id = @assocConfigId AND source_record_id = @Id " +
            "AND source_module_id = 6 AND target_module_id = 3 AND status = 1", new { assocConfigId, record.Id }));
    }
}
