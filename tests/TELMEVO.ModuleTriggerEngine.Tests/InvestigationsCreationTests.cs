using Dapper;
using TELMEVO.ModuleTriggerEngine.Contracts;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class InvestigationsCreationTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_an_investigation_with_checks_audit_and_association()
    {
        await using var db = engine.Db();
        var (orgId, siteId, userId) = await Seed.TenantAsync(db,
            "[{\"InvestigationsUIDFormatOptions\":{\"Attributes\":[\"INV_SSC\",\"OrganisationShortCode\",\"SiteShortCode\",\"CategoryShortCode\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}]");
        var categoryId = await Seed.InsertAsync(db, "category_configurations", new
        {
            organisation_id = orgId, module_id = 5, name = "Root cause", short_code = "RCA", status = 1,
            configuration = "{\"Sections\":[{\"Id\":1,\"Checks\":[" +
                "{\"Id\":\"1_summary\",\"Type\":\"text\",\"Check\":\"Summary\",\"Value\":null}," +
                "{\"Id\":\"1_fir\",\"Type\":\"module-association\",\"Check\":\"FIR\",\"Value\":null,\"CheckConfiguration\":{\"ModuleAssociationConfiguration\":{\"targetModuleId\":3}}}]}]}"
        });
        var assocConfigId = await Seed.InsertAsync(db, "org_module_association_configs", new
        {
            organisation_id = orgId, source_module_id = 5, target_module_id = 3, section_id = 1, status = 1
        });
        await Seed.CreateRecordConfigAsync(db, orgId, 3, 5,
            new { source_type = "db_column", source_db_column = "site_id", target_type = "db_column", target_db_column = "site_id" },
            new { source_type = "static_value", source_static_value = categoryId.ToString(), target_type = "db_column", target_db_column = "category_id" },
            new { source_type = "check_value", source_check_id = "desc", target_type = "check_value", target_section_id = 1, target_check_id = "1_summary" },
            new { source_type = "db_column", source_db_column = "id", target_type = "check_value", target_section_id = 1, target_check_id = "1_fir" });

        await engine.RouteAsync(new ModuleTriggerEventDto
        {
            OrgId = orgId, SourceModuleId = 3, SourceRecordId = 4105, TriggerEvent = "created", CurrentUserId = userId,
            SourceDbColumns = new() { ["site_id"] = siteId.ToString() },
            SourceChecksJson = "[{\"Id\":1,\"Checks\":[{\"Id\":\"desc\",\"Value\":\"Forklift collision\"}]}]"
        });

        var investigation = await db.QuerySingleAsync<(int Id, string Uid, string State, int StateType)>(
            "SELECT id, investigation_uid, investigation_state, investigation_state_type_id FROM investigations WHERE organisation_id = @orgId", new { orgId });
        Assert.Equal(("INV/ORG/SITE/RCA/00001", "Draft", 1), (investigation.Uid, investigation.State, investigation.StateType));
        Assert.Contains("\"Value\":\"Forklift collision\"", await db.QuerySingleAsync<string>(
            "SELECT checks FROM investigations_checks WHERE investigation_id = @Id", new { investigation.Id }));
        Assert.Contains("Forklift collision", await db.QuerySingleAsync<string>(
            "SELECT new_value FROM audit_log_history WHERE organisation_id = @orgId AND module_id = 5 AND entity_id = @Id", new { orgId, investigation.Id }));
        Assert.Equal([4105], await db.QueryAsync<int>(
            "SELECT target_record_id FROM module_record_associations WHERE association_config_id = @assocConfigId AND source_record_id = @Id",
            new { assocConfigId, investigation.Id }));
    }
}
