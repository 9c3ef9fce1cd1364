using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class PreStartupSafetyReviewTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_pre_startup_safety_review()
    {
        var record = await CreateRecordJob.RunAsync(engine, 9, "pre_startup_safety_review", "pssr", "pssr_id",
            "PreStartupSafetyReviewUIDFormatOptions", "OrganisationShortCode/SiteShortCode/P_SSC/FiveDigitSerialNumber");
        Assert.Equal("ORG/SITE/P/00001", record.Uid);
    }
}
