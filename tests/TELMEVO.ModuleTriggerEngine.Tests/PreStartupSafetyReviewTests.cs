using Dapper;
using TELMEVO.ModuleTriggerEngine.Contracts;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class PreStartupSafetyReviewTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_review_with_uid_initial_state_checks_audit_and_associations()
    {
        await using var db = engine.Db();
        var (orgId, siteId, userId) = await Seed.TenantAsync(db,
            "[{\"PreStartupSafetyReviewUIDFormatOptions\":{\"Attributes\":[\"OrganisationShortCode\",\"SiteShortCode\",\"P_SSC\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}]");
        var categoryId = await Seed.InsertAsync(db, "category_configurations", new
        {
            organisation_id = orgId, module_id = 9, name = "Restart", short_code = "RS", status = 1,
            configuration = "{\"Sections\":[{\"Id\":1,\"Checks\":[{\"Id\":\"1_title\",\"Type\":\"text\",\"Value\":null}," +
                            "{\"Id\":\"1_link\",\"Type\":\"module-association\",\"Value\":null}]}]}"
        });
        var assocConfigId = await Seed.InsertAsync(db, "org_module_association_configs",
            new { organisation_id = orgId, source_module_id = 9, target_module_id = 1, check_id = "1_link", status = 1 });
        await Seed.CreateRecordConfigAsync(db, orgId, 3, 9,
            new { source_type = "static_value", source_static_value = siteId.ToString(), target_type = "db_column", target_db_column = "site_id" },
            new { source_type = "static_value", source_static_value = categoryId.ToString(), target_type = "db_column", target_db_column = "category_id" },
            new { source_type = "db_column", source_db_column = "title", target_type = "check_value", target_section_id = 1, target_check_id = "1_title" },
            new { source_type = "static_value", source_static_value = "[501]", target_type = "check_value", target_section_id = 1, target_check_id = "1_link" });

        await engine.RouteAsync(new ModuleTriggerEventDto
        {
            OrgId = orgId, SourceModuleId = 3, SourceRecordId = 77, TriggerEvent = "created", CurrentUserId = userId,
            SourceDbColumns = new() { ["title"] = "Pump restart" }
        });

        var pssr = await db.QuerySingleAsync<(int Id, string Uid, string State, int StateType)>(
            "SELECT id, uid, pssr_state, pssr_state_type_id FROM pre_startup_safety_review WHERE organisation_id = @orgId", new { orgId });
        Assert.Equal(("ORG/SITE/P/00001", "Draft", 1), (pssr.Uid, pssr.State, pssr.StateType));
        Assert.Contains("Pump restart", await db.QuerySingleAsync<string>(
            "SELECT checks FROM pre_startup_safety_review_checks WHERE pssr_id = @Id", new { pssr.Id }));
        Assert.Equal(1, await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM audit_log_history WHERE module_id = 9 AND entity_id = @Id AND organisation_id = @orgId", new { pssr.Id, orgId }));
        Assert.Equal([501], await db.QueryAsync<int>(
            "SELECT target_record_id FROM module_record_associations WHERE association_config_id = @assocConfigId AND source_record_id = @Id",
            new { assocConfigId, pssr.Id }));
    }
}
