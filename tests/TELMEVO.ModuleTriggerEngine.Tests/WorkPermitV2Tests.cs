using Dapper;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class WorkPermitV2Tests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_work_permit_with_its_job_type()
    {
        var record = await CreateRecordJob.RunAsync(engine, 12, "work_permits_v2", "work_permit", "work_permit_id",
            "WorkPermitUIDFormatOptions", "OrganisationShortCode/SiteShortCode/WP_TYPE_SHORT_CODE/ThreeDigitSerialNumber");
        Assert.Equal("ORG/SITE/CAT/00001", record.Uid);
        await using var db = engine.Db();
        Assert.Equal([record.CategoryId], await db.QueryAsync<int>(
            "SELECT category_id FROM work_permits_v2_job_types WHERE work_permit_id = @Id", new { record.Id }));
    }
}
