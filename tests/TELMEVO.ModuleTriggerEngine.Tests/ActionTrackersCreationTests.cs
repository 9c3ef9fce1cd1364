using Dapper;
using TELMEVO.ModuleTriggerEngine.Contracts;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class ActionTrackersCreationTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_an_action_tracker_with_assignee_checks_audit_and_association()
    {
        await using var db = engine.Db();
        var (orgId, siteId, userId) = await Seed.TenantAsync(db,
            "[{\"ActionTrackerUidFormatOptions\":{\"Attributes\":[\"At_SSC\",\"OrganisationShortCode\",\"SiteShortCode\",\"ActionTrackerCategoryShortCode\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}]");
        var categoryId = await Seed.InsertAsync(db, "category_configurations", new
        {
            organisation_id = orgId, module_id = 1, name = "Corrective", short_code = "COR", status = 1,
            configuration = "{\"Sections\":[{\"Id\":1,\"Checks\":[" +
                "{\"Id\":\"1_title\",\"Type\":\"text\",\"Check\":\"Title\",\"Value\":null}," +
                "{\"Id\":\"1_user\",\"Type\":\"module-association\",\"Check\":\"Assigned to\",\"Value\":null,\"CheckConfiguration\":{\"ModuleAssociationConfiguration\":{\"targetModuleId\":13}}}," +
                "{\"Id\":\"1_fir\",\"Type\":\"module-association\",\"Check\":\"FIR\",\"Value\":null,\"CheckConfiguration\":{\"ModuleAssociationConfiguration\":{\"targetModuleId\":3}}}]}]}"
        });
        var assocConfigId = await Seed.InsertAsync(db, "org_module_association_configs", new
        {
            organisation_id = orgId, source_module_id = 1, target_module_id = 3, check_id = "1_fir", status = 1
        });
        await Seed.CreateRecordConfigAsync(db, orgId, 3, 1,
            new { source_type = "static_value", source_static_value = siteId.ToString(), target_type = "db_column", target_db_column = "site_id" },
            new { source_type = "static_value", source_static_value = categoryId.ToString(), target_type = "db_column", target_db_column = "category_id" },
            new { source_type = "check_value", source_check_id = "desc", target_type = "check_value", target_section_id = 1, target_check_id = "1_title" },
            new { source_type = "static_value", source_static_value = $"[{userId}]", target_type = "check_value", target_section_id = 1, target_check_id = "1_user" },
            new { source_type = "db_column", source_db_column = "id", target_type = "check_value", target_section_id = 1, target_check_id = "1_fir" });

        await engine.RouteAsync(new ModuleTriggerEventDto
        {
            OrgId = orgId, SourceModuleId = 3, SourceRecordId = 4101, TriggerEvent = "created", CurrentUserId = userId,
            SourceChecksJson = "[{\"Id\":1,\"Checks\":[{\"Id\":\"desc\",\"Value\":\"Fix the guard\"}]}]"
        });

        var tracker = await db.QuerySingleAsync<(int Id, string Uid, string State, int StateType, int SiteId)>(
            "SELECT id, uid, action_tracker_state, action_tracker_state_type_id, site_id FROM action_trackers WHERE organisation_id = @orgId", new { orgId });
        Assert.Equal(("AT/ORG/SITE/COR/00001", "Draft", 1, siteId), (tracker.Uid, tracker.State, tracker.StateType, tracker.SiteId));
        var checks = await db.QuerySingleAsync<string>("SELECT checks FROM action_trackers_checks WHERE action_tracker_id = @Id", new { tracker.Id });
        Assert.Contains("\"Value\":\"Fix the guard\"", checks);
        Assert.Contains("\"DisplayValue\":\"Test User\"", checks);
        Assert.Equal([userId], await db.QueryAsync<int>("SELECT assigned_to FROM action_trackers_assignees WHERE action_tracker_id = @Id", new { tracker.Id }));
        Assert.Equal(1, await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM audit_log_history WHERE organisation_id = @orgId AND module_id = 1 AND entity_id = @Id", new { orgId, tracker.Id }));
        Assert.Equal([4101], await db.QueryAsync<int>(
            "SELECT target_record_id FROM module_record_associations WHERE association_config_id = @assocConfigId AND source_record_id = @Id",
            new { assocConfigId, tracker.Id }));
    }
}
