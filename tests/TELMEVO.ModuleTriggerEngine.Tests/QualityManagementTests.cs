using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class QualityManagementTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_quality_management_record()
    {
        var record = await CreateRecordJob.RunAsync(engine, 10, "quality_management", "quality_management", "quality_management_id",
            "QualityManagementV2UIDFormatOptions", "OrganisationShortCode/SiteShortCode/QUALITY_MANAGEMENT_V2_SSC/CategoryShortCode/FiveDigitSerialNumber");
        // QUALITY_MANAGEMENT_V2_SSC gives "QM" between the site and category parts.
        Assert.Equal("ORG/SITE/QM/CAT/00001", record.Uid);
    }
}
