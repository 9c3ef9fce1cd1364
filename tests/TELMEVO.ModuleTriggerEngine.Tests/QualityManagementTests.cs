using Dapper;
using TELMEVO.ModuleTriggerEngine.Contracts;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class QualityManagementTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_quality_record_with_uid_initial_state_checks_audit_and_associations()
    {
        await using var db = engine.Db();
        var (orgId, siteId, userId) = await Seed.TenantAsync(db,
            "[{\"QualityManagementV2UIDFormatOptions\":{\"Attributes\":[\"OrganisationShortCode\",\"SiteShortCode\",\"QUALITY_MANAGEMENT_V2_SSC\",\"CategoryShortCode\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}]");
        var categoryId = await Seed.InsertAsync(db, "category_configurations", new
        {
            organisation_id = orgId, module_id = 10, name = "Welding", short_code = "WD", status = 1,
            configuration = "{\"Sections\":[{\"Id\":1,\"Checks\":[{\"Id\":\"1_title\",\"Type\":\"text\",\"Value\":null}," +
                            "{\"Id\":\"1_link\",\"Type\":\"module-association\",\"Value\":null}]}]}"
        });
        var assocConfigId = await Seed.InsertAsync(db, "org_module_association_configs",
            new { organisation_id = orgId, source_module_id = 10, target_module_id = 1, check_id = "1_link", status = 1 });
        await Seed.CreateRecordConfigAsync(db, orgId, 3, 10,
            new { source_type = "static_value", source_static_value = siteId.ToString(), target_type = "db_column", target_db_column = "site_id" },
            new { source_type = "static_value", source_static_value = categoryId.ToString(), target_type = "db_column", target_db_column = "category_id" },
            new { source_type = "db_column", source_db_column = "title", target_type = "check_value", target_section_id = 1, target_check_id = "1_title" },
            new { source_type = "static_value", source_static_value = "[501]", target_type = "check_value", target_section_id = 1, target_check_id = "1_link" });

        await engine.RouteAsync(new ModuleTriggerEventDto
        {
            OrgId = orgId, SourceModuleId = 3, SourceRecordId = 77, TriggerEvent = "created", CurrentUserId = userId,
            SourceDbColumns = new() { ["title"] = "Weld defect" }
        });

        var qm = await db.QuerySingleAsync<(int Id, string Uid, string State, int StateType)>(
            "SELECT id, uid, quality_management_state, quality_management_state_type_id FROM quality_management WHERE organisation_id = @orgId", new { orgId });
        Assert.Equal(("ORG/SITE/QM/WD/00001", "Draft", 1), (qm.Uid, qm.State, qm.StateType));
        Assert.Contains("Weld defect", await db.QuerySingleAsync<string>(
            "SELECT checks FROM quality_management_checks WHERE quality_management_id = @Id", new { qm.Id }));
        Assert.Equal(1, await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM audit_log_history WHERE module_id = 10 AND entity_id = @Id AND organisation_id = @orgId", new { qm.Id, orgId }));
        Assert.Equal([501], await db.QueryAsync<int>(
            "SELECT target_record_id FROM module_record_associations WHERE association_config_id = @assocConfigId AND source_record_id = @Id",
            new { assocConfigId, qm.Id }));
    }
}
