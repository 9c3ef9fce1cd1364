using Dapper;
using TELMEVO.ModuleTriggerEngine.Contracts;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class LotoDevicesTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_loto_device_with_checks_audit_log_and_associations()
    {
        await using var db = engine.Db();
        var (orgId, siteId, userId) = await Seed.TenantAsync(db,
            "[{\"LotoDevicesUIDFormatOptions\":{\"Attributes\":[\"OrganisationShortCode\",\"LotoDevices_SSC\",\"LotoDevicesTypeShortCode\"," +
            "\"FiveDigitSerialNumber\"],\"Separator\":\"-\"}}]");
        var categoryId = await Seed.InsertAsync(db, "category_configurations", new
        {
            organisation_id = orgId, module_id = 7, name = "Padlock", short_code = "PAD", status = 1,
            configuration = "{\"Sections\":[{\"SectionId\":2,\"Checks\":[{\"Id\":\"2_serial\",\"Type\":\"text\",\"Value\":null}," +
                            "{\"Id\":\"2_points\",\"Type\":\"module-association\",\"Value\":null}]}]}"
        });
        // Scoped to the category and to the check's section.
        var assocConfigId = await Seed.InsertAsync(db, "org_module_association_configs",
            new { organisation_id = orgId, source_module_id = 7, target_module_id = 4, category_id = categoryId, section_id = 2, status = 1 });
        await Seed.CreateRecordConfigAsync(db, orgId, 3, 7,
            new { source_type = "static_value", source_static_value = categoryId.ToString(), target_type = "db_column", target_db_column = "category_id" },
            new { source_type = "db_column", source_db_column = "serial_no", target_type = "check_value", target_section_id = 2, target_check_id = "2_serial" },
            new { source_type = "static_value", source_static_value = "[601,602]", target_type = "check_value", target_section_id = 2, target_check_id = "2_points" });

        await engine.RouteAsync(new ModuleTriggerEventDto
        {
            OrgId = orgId, SourceModuleId = 3, SourceRecordId = 502, TriggerEvent = "created", CurrentUserId = userId,
            SourceDbColumns = new() { ["site_id"] = siteId.ToString(), ["serial_no"] = "SN-7" }
        });

        var record = await db.QuerySingleAsync<(int Id, int SiteId, string Uid, string State, int StateTypeId)>(
            "SELECT id, site_id, uid, loto_devices_state, loto_devices_state_type_id FROM loto_devices WHERE organisation_id = @orgId", new { orgId });
        Assert.Equal((siteId, "ORG-LotoDevices-PAD-00001", "Draft", 1), (record.SiteId, record.Uid, record.State, record.StateTypeId));
        var checks = await db.QuerySingleAsync<string>("SELECT checks FROM loto_devices_checks WHERE loto_devices_id = @Id", new { record.Id });
        Assert.Contains("\"Value\":\"SN-7\"", checks);
        Assert.Equal(1, await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM audit_log_history WHERE organisation_id = @orgId AND module_id = 7 AND entity_id = @Id", new { orgId, record.Id }));
        Assert.Equal([601, 602], await db.QueryAsync<int>(
            "SELECT target_record_id FROM module_record_associations WHERE association_config_id = @assocConfigId AND source_record_id = @Id " +
            "AND source_module_id = 7 AND target_module_id = 4 AND status = 1 ORDER BY target_record_id", new { assocConfigId, record.Id }));
    }
}
