using Dapper;
using TELMEVO.ModuleTriggerEngine.Contracts;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class WorkPermitV2Tests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_work_permit_with_its_job_type()
    {
        // The attributes give the UID order: org, site, category short code, serial. Here that
        // yields "ORG/SITE/CAT/00001".
        var record = await CreateRecordJob.RunAsync(engine, 12, "work_permits_v2", "work_permit", "work_permit_id",
            "WorkPermitUIDFormatOptions", "OrganisationShortCode/SiteShortCode/WP_TYPE_SHORT_CODE/ThreeDigitSerialNumber");
        Assert.Equal("ORG/SITE/CAT/00001", record.Uid);
        await using var db = engine.Db();
        Assert.Equal([record.CategoryId], await db.QueryAsync<int>(
            "SELECT category_id FROM work_permits_v2_job_types WHERE work_permit_id = @Id", new { record.Id }));
    }

    [Fact]
    public async Task Work_permits_created_with_no_site_get_one_serial_each_in_its_own_place()
    {
        await using var db = engine.Db();
        // The attribute order sets the UID order here too, with the serial first and WP_SSC giving
        // "WP".
        var (orgId, _, userId) = await Seed.TenantAsync(db, """
            [{"WorkPermitUIDFormatOptions":{"Attributes":["ThreeDigitSerialNumber","WP_SSC","OrganisationShortCode","SiteShortCode","WP_TYPE_SHORT_CODE"]}}]
            """);
        var categoryId = await Seed.InsertAsync(db, "category_configurations",
            new { organisation_id = orgId, module_id = 12, name = "Category", short_code = "CAT", status = 1, configuration = "[]" });
        // A static category is mapped from module 3 into work permits (12).
        await Seed.CreateRecordConfigAsync(db, orgId, 3, 12, new
        {
            source_type = "static_value", source_static_value = categoryId.ToString(), target_type = "db_column", target_db_column = "category_id"
        });
        // Two source records give two permits with serials 00001 and 00002. The site part stays
        // empty, which leaves "//" in the UID.
        foreach (var sourceRecordId in new[] { 1, 2 })
            await engine.RouteAsync(new ModuleTriggerEventDto
            {
                OrgId = orgId, SourceModuleId = 3, SourceRecordId = sourceRecordId, TriggerEvent = "created", CurrentUserId = userId
            });
        Assert.Equal(["00001/WP/ORG//CAT", "00002/WP/ORG//CAT"], await db.QueryAsync<string>(
            "SELECT uid FROM work_permits_v2 WHERE organisation_id = @orgId ORDER BY id", new { orgId }));
    }
}
